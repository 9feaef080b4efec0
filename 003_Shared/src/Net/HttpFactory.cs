/*
 * Hands out HttpClient instances whose outbound route follows a proxy plan. The plan is decided
 * once per process from Config.HttpProxyMode and, in auto mode, from a system-proxy probe.
 * GetClient caches one client per timeout in milliseconds, while Create builds a new one each
 * time; both go through Build, which reads the lazily built plan. A plan without a fallback gets a
 * plain handler with the timeout set on HttpClient. A plan with a fallback wraps FailoverHandler,
 * so the timeout applies to each attempt instead.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace SyraBex.Shared.Net
{
    /// <summary>
    /// HttpClient 统一工厂 + 出口策略。
    /// 出口策略（Config.HttpProxyMode）：direct = 直连(UseProxy=false)，
    /// system = 系统代理(UseProxy=true)；auto 按系统代理探测结果选择，有代理时先走代理、失败后直连兜底。
    /// </summary>
    internal static class HttpFactory
    {
        internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15); // 出厂默认超时

        /// <summary>
        /// Keyed by whole milliseconds: TimeSpan.FromSeconds(15) maps to 15000, and 1.9 ms
        /// truncates to 1, sharing the 1 ms client. Nothing here removes entries.
        /// </summary>
        private static readonly ConcurrentDictionary<long, HttpClient> _cache
            = new ConcurrentDictionary<long, HttpClient>();

        /// <summary>
        /// Built on first use and then fixed; concurrent first callers wait for a single BuildPlan
        /// run. Later changes to the config or the system proxy within the process have no effect.
        /// </summary>
        private static readonly Lazy<ProxyPlan> _plan
            = new Lazy<ProxyPlan>(BuildPlan, LazyThreadSafetyMode.ExecutionAndPublication);

        private sealed class ProxyPlan
        {
            // 首跳是否走代理
            internal bool PrimaryUsesProxy { get; }
            // null = 单 client 模式；非 null = 带兜底的 FailoverHandler 模式
            internal bool? FallbackUsesProxy { get; }

            internal ProxyPlan(bool primaryUsesProxy, bool? fallbackUsesProxy)
            {
                PrimaryUsesProxy = primaryUsesProxy;
                FallbackUsesProxy = fallbackUsesProxy;
            }
        }

        /// <summary>
        /// 共享实例（默认超时）。
        /// </summary>
        internal static HttpClient Shared => GetClient(DefaultTimeout);

        /// <summary>
        /// 按超时复用已建实例（以毫秒数作缓存键）；单 client 模式下超时设在 HttpClient 上，
        /// 兜底模式下超时由 FailoverHandler 对每一跳分别施加。
        /// </summary>
        internal static HttpClient GetClient(TimeSpan timeout)
        {
            return _cache.GetOrAdd((long)timeout.TotalMilliseconds, ms => Build(TimeSpan.FromMilliseconds(ms)));
        }

        /// <summary>新建实例（仍经同一出口策略）。</summary>
        internal static HttpClient Create(TimeSpan timeout)
        {
            // Not cached: the returned client belongs to the caller, and nothing here keeps or
            // disposes it.
            return Build(timeout);
        }

        private static HttpClient Build(TimeSpan timeout)
        {
            ProxyPlan plan = _plan.Value;
            if (plan.FallbackUsesProxy == null)
            {
                return new HttpClient(CreateHandler(plan.PrimaryUsesProxy)) { Timeout = timeout };
            }
            // 兜底模式：每一跳的超时由 FailoverHandler 内部控制，外层不设超时
            return new HttpClient(new FailoverHandler(plan.PrimaryUsesProxy, timeout)) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        private static HttpClientHandler CreateHandler(bool useProxy)
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                UseProxy = useProxy,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            if (!useProxy)
            {
                handler.Proxy = null; // 彻底不走代理
            }
            return handler;
        }

        private static ProxyPlan BuildPlan()
        {
            // A null mode counts as auto. After trimming and lowercasing, any value other than
            // direct or system also falls to auto: " System " becomes system, but "proxy" becomes
            // auto.
            string mode = Config.HttpProxyMode;
            if (mode == null)
            {
                mode = "auto";
            }
            mode = mode.Trim().ToLowerInvariant();

            ProxyPlan plan;
            switch (mode)
            {
                case "direct":
                    plan = new ProxyPlan(false, null);
                    break;
                case "system":
                    plan = new ProxyPlan(true, null);
                    break;
                default:
                    mode = "auto";
                    plan = HasSystemProxy()
                        ? new ProxyPlan(true, false)           // 有代理：先走代理 → 直连兜底
                        : new ProxyPlan(false, null);          // 无代理：直连，不留兜底
                    break;
            }

            NetLog.Write("HTTP 出口策略 mode=" + mode
                + " 首选=" + (plan.PrimaryUsesProxy ? "系统代理" : "直连")
                + " 兜底=" + (plan.FallbackUsesProxy == null ? "无" : (plan.FallbackUsesProxy.Value ? "系统代理" : "直连")));
            return plan;
        }

        // 系统代理探测：访问 Config.SiteBaseUrl 不被绕过，即视为请求会经过代理。
        private static bool HasSystemProxy()
        {
            try
            {
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                if (proxy == null)
                {
                    return false;
                }
                // The probe asks only about Config.SiteBaseUrl; if that URL is not bypassed, every
                // request is assumed to go through the proxy. An invalid SiteBaseUrl or any other
                // exception reports no proxy, which yields the direct-only plan.
                return !proxy.IsBypassed(new Uri(Config.SiteBaseUrl));
            }
            catch
            {
                return false;
            }
        }
    }
}
