/*
 * Maps network exceptions to a small set of failure kinds and turns them into Chinese messages for
 * the user. Classify checks the exception and then each InnerException in turn, and returns at the
 * first layer it recognises. Describe and DescribeFailover build their text on that result.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SyraBex.Shared.Net
{
    /// <summary>网络失败类型：代理 / 连接 / 超时；其余归为 Other（不做出口降级）。</summary>
    public enum NetFailure { Other, Proxy, Connect, Timeout }

    /// <summary>
    /// 网络异常分类与面向用户的中文说明。沿 InnerException 链逐层判定
    /// （HttpRequestException → WebException → SocketException）。
    /// </summary>
    public static class NetError
    {
        public static NetFailure Classify(Exception ex)
        {
            // Checks run layer by layer, so an outer match wins over inner ones. For example, an
            // HttpRequestException wrapping a WebException with ConnectFailure is not matched
            // itself, and the second layer returns Connect.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                // A NetException carries its own classification, which is returned as is.
                if (e is NetException ne) return ne.Failure;
                if (e is TimeoutException || e is TaskCanceledException) return NetFailure.Timeout;
                if (e is WebException we)
                {
                    switch (we.Status)
                    {
                        case WebExceptionStatus.Timeout:
                            return NetFailure.Timeout;
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                        case WebExceptionStatus.RequestProhibitedByProxy:
                            return NetFailure.Proxy;
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.NameResolutionFailure:
                            return NetFailure.Connect;
                    }
                    // For other statuses the HTTP response is still checked, and a 407 counts as a
                    // proxy failure. Anything else falls through to the next inner exception.
                    if ((we.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        return NetFailure.Proxy;
                }
                if (e is SocketException) return NetFailure.Connect;
            }
            return NetFailure.Other;
        }

        public static string Describe(Exception ex)
        {
            switch (Classify(ex))
            {
                case NetFailure.Proxy: return "代理服务器连接失败，请检查系统代理设置";
                case NetFailure.Connect: return "无法连接服务器，请检查网络连接";
                case NetFailure.Timeout: return "网络请求超时，请稍后重试";
                // Unclassified errors show the exception's own message, or the generic text when
                // that message is null or empty.
                default: return string.IsNullOrEmpty(ex?.Message) ? "未知错误" : ex.Message;
            }
        }

        /// <summary>首选出口失败、兜底出口也失败时的说明；toDirect = 兜底走的是直连。</summary>
        public static string DescribeFailover(Exception firstError, bool toDirect)
        {
            // The first error describes the route tried first. toDirect picks the wording: the
            // system proxy was tried first when the fallback was direct, and the direct route
            // otherwise.
            return (toDirect ? "经系统代理访问失败（" : "直连访问失败（") + Describe(firstError)
                + (toDirect ? "），改用直连重试仍失败，请检查网络" : "），改用系统代理重试仍失败，请检查网络或代理设置");
        }
    }
}
