/*
 * Sends each request through a primary HttpClientHandler and, if that attempt fails in an allowed
 * way, resends a copy once through a second handler with the opposite proxy setting. SendAsync
 * copies a retryable request before the first send, so the fallback has its own message and body.
 * SendOnceAsync applies the per-attempt timeout and buffers the response body. CanRetry decides
 * whether a copy can be made, and IsRetriable decides whether the failure type permits a resend. A
 * failed fallback surfaces as NetException, carrying the primary failure's classification with the
 * fallback error as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace SyraBex.Shared.Net
{
    /// <summary>
    /// 主备双通道（auto 模式专用）：首选出口通道失败时切备用通道同目标重试一次。
    /// 仅在请求可复制（无请求体或 ByteArrayContent 且不超过 1 MiB）且失败类型允许时回退；
    /// 备用通道也失败时抛出 NetException。
    /// </summary>
    internal sealed class FailoverHandler : HttpMessageHandler
    {
        /// <summary>
        /// Both bridges own their inner handlers and live as long as this handler; Dispose releases
        /// them together.
        /// </summary>
        private readonly SenderBridge _primary;
        private readonly SenderBridge _fallback;
        private readonly TimeSpan _timeout;
        private readonly bool _primaryUsesProxy;

        /// <summary>
        /// The fallback always takes the opposite proxy setting: primaryUsesProxy=true means proxy
        /// first, then direct. The timeout applies to each attempt separately, so a full failover
        /// can take roughly twice as long.
        /// </summary>
        internal FailoverHandler(bool primaryUsesProxy, TimeSpan timeout)
        {
            _primaryUsesProxy = primaryUsesProxy;
            _timeout = timeout;
            _primary = new SenderBridge(CreateInnerHandler(primaryUsesProxy));
            _fallback = new SenderBridge(CreateInnerHandler(!primaryUsesProxy));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The copy is taken before the primary attempt so the fallback gets a separate
            // message. When no copy is made, backup stays null and the exception filter lets every
            // primary error propagate unchanged.
            HttpRequestMessage backup = CanRetry(request) ? await CloneAsync(request).ConfigureAwait(false) : null;
            try
            {
                return await SendOnceAsync(_primary, request, ct).ConfigureAwait(false);
            }
            catch (Exception firstError) when (backup != null && IsRetriable(firstError, request))
            {
                bool toDirect = _primaryUsesProxy; // 首选代理 → 兜底改直连；首选直连 → 兜底改代理
                NetLog.Write("降级重试 出口="
                    + (toDirect ? "代理→直连" : "直连→代理")
                    + " " + request.Method + " " + request.RequestUri
                    + " | 首选失败: " + NetError.Classify(firstError) + " | " + firstError.Message);
                try
                {
                    // The caller's token is passed again, so cancelling the caller also stops the
                    // fallback attempt.
                    return await SendOnceAsync(_fallback, backup, ct).ConfigureAwait(false);
                }
                catch (Exception fallbackError)
                {
                    // The message and Failure both come from the primary error; the fallback error
                    // is kept only as the inner exception.
                    throw new NetException(
                        NetError.DescribeFailover(firstError, toDirect),
                        NetError.Classify(firstError),
                        fallbackError);
                }
            }
        }

        /// <summary>
        /// The linked source cancels on either the caller's token or this attempt's timeout. The
        /// body is buffered before returning, so an error while reading it is raised here, inside
        /// the caller's try, and can still lead to the fallback.
        /// </summary>
        private async Task<HttpResponseMessage> SendOnceAsync(SenderBridge bridge, HttpRequestMessage req, CancellationToken ct)
        {
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(_timeout);
                HttpResponseMessage response = await bridge.SendPublicAsync(req, cts.Token).ConfigureAwait(false);
                await response.Content.LoadIntoBufferAsync().ConfigureAwait(false);
                return response;
            }
        }

        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes; a body of exactly this length is still copied.
        /// </summary>
        private const long MaxRetryBodyBytes = 1024 * 1024; // 可重试的请求体上限 1 MiB

        /// <summary>
        /// Only bodies held in memory can be copied. No content qualifies, and so do
        /// ByteArrayContent and its subclasses; StreamContent or any other content type does not. A
        /// missing Content-Length is accepted. So a 2,000,000-byte array is refused, but one of
        /// unknown length is read in full by CloneAsync.
        /// </summary>
        private static bool CanRetry(HttpRequestMessage req)
        {
            if (req.Content == null)
            {
                return true;
            }
            if (!(req.Content is ByteArrayContent))
            {
                return false;
            }
            long? len = req.Content.Headers.ContentLength;
            return !len.HasValue || len.Value <= MaxRetryBodyBytes;
        }

        private static bool IsRetriable(Exception ex, HttpRequestMessage req)
        {
            // Proxy and Connect failures are retried for every method. Timeout is retried only for
            // GET and HEAD, and every other class is not retried.
            switch (NetError.Classify(ex))
            {
                case NetFailure.Proxy:
                case NetFailure.Connect:
                    return true;
                case NetFailure.Timeout:
                    // 连接可能已建立、请求可能已送达：仅 GET/HEAD 幂等才重试。
                    return req.Method == HttpMethod.Get || req.Method == HttpMethod.Head;
                default:
                    return false;
            }
        }

        private static async Task<HttpRequestMessage> CloneAsync(HttpRequestMessage req)
        {
            // Method, URI, version, request headers and the Properties entries are copied. Headers
            // are added without validation, so values the original held are reproduced as they
            // are.
            HttpRequestMessage clone = new HttpRequestMessage(req.Method, req.RequestUri) { Version = req.Version };
            foreach (KeyValuePair<string, IEnumerable<string>> header in req.Headers)
            {
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            foreach (KeyValuePair<string, object> property in req.Properties)
            {
                clone.Properties[property.Key] = property.Value;
            }
            if (req.Content != null)
            {
                // The body is read into a new ByteArrayContent, and its content headers, such as
                // Content-Type, are copied across.
                var bytes = await req.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                ByteArrayContent content = new ByteArrayContent(bytes);
                foreach (KeyValuePair<string, IEnumerable<string>> header in req.Content.Headers)
                {
                    content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                clone.Content = content;
            }
            return clone;
        }

        private static HttpClientHandler CreateInnerHandler(bool useProxy)
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                UseProxy = useProxy,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            // Clearing Proxy as well as turning off UseProxy keeps the direct handler off any
            // proxy, matching HttpFactory.CreateHandler.
            if (!useProxy)
            {
                handler.Proxy = null;
            }
            return handler;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each bridge is disposed in its own try, so an exception from the first still
                // lets the second be released before the base dispose runs.
                try
                {
                    _primary.Dispose();
                }
                catch
                {
                }
                try
                {
                    _fallback.Dispose();
                }
                catch
                {
                }
            }
            base.Dispose(disposing);
        }

        // 暴露 DelegatingHandler 的受保护 SendAsync，使外层可直接调用内部 handler。
        private sealed class SenderBridge : DelegatingHandler
        {
            /// <summary>
            /// DelegatingHandler disposes its inner handler when it is disposed, so each bridge
            /// owns the HttpClientHandler passed in.
            /// </summary>
            internal SenderBridge(HttpMessageHandler inner) : base(inner)
            {
            }

            internal Task<HttpResponseMessage> SendPublicAsync(HttpRequestMessage req, CancellationToken ct)
            {
                return base.SendAsync(req, ct);
            }
        }
    }

    /// <summary>
    /// FailoverHandler raises this when both attempts fail. Failure holds the primary error's
    /// classification, not the fallback's; the fallback error sits in InnerException.
    /// </summary>
    internal sealed class NetException : HttpRequestException
    {
        internal NetException(string message, NetFailure failure, Exception inner) : base(message, inner)
        {
            Failure = failure;
        }

        internal NetFailure Failure { get; }
    }
}
