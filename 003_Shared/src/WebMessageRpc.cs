/*
 * Lets page script call methods on .NET objects through WebView2 web messages as well as through
 * host objects. Register keeps one Dispatcher per CoreWebView2 in a weak table. The dispatcher
 * takes messages containing the __poRpc marker, parses host, method, args and id, and finds a
 * public instance method by name and argument count. It then converts each argument, awaits any
 * returned Task, and posts back a JSON reply with ok and either result or error. Replies go to the
 * synchronization context captured when the dispatcher was created. Failures are written to a
 * local diagnostic log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace SyraBex.Shared
{
    /// <summary>
    /// WebView2 消息 RPC：页面经 chrome.webview.postMessage 发 JSON 请求（带 __poRpc 标记），
    /// 宿主按 host 名找到已注册的桥接对象，按方法名反射调用，再用 PostWebMessageAsJson 回包。
    /// </summary>
    public static class WebMessageRpc
    {
        /// <summary>
        /// 注册对象到 WebView2。hostName 是页面调用的名字。
        /// 同时挂 hostObjects 与消息分发器；同一 CoreWebView2 上只挂一次分发器。
        /// </summary>
        public static void RegisterHostObject(CoreWebView2 core, string hostName, object bridge)
        {
            if (core == null || bridge == null || string.IsNullOrEmpty(hostName)) return;
            // A failure to add the host object is only logged. Register still runs, so the
            // message-based path can work even when hostObjects cannot.
            try { core.AddHostObjectToScript(hostName, bridge); } catch (Exception ex) { Log("AddHostObjectToScript 失败 host=" + hostName + " | " + Describe(ex)); }
            Register(core, hostName, bridge);
        }

        /// <summary>
        /// 注册宿主业务对象。可重复调用，同一 host 在一个 CoreWebView2 上只挂一次分发器。
        /// </summary>
        public static void Register(CoreWebView2 core, string hostName, object bridge)
        {
            if (core == null || bridge == null || string.IsNullOrEmpty(hostName)) return;
            // GetValue creates the Dispatcher, and with it the WebMessageReceived subscription,
            // only on the first call for a given core. Later calls only add or replace the host
            // name. The weak table entry does not keep the core alive.
            try { Dispatchers.GetValue(core, c => new Dispatcher(c)).AddHost(hostName, bridge); }
            catch (Exception ex) { Log("Register 失败 host=" + hostName + " | " + Describe(ex)); }
        }

        /// <summary>
        /// 诊断日志文件。
        /// </summary>
        private static readonly string DebugLogFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraBex", "rpc_debug.log");

        /// <summary>
        /// Appends one line holding the local time to the millisecond, the managed thread id after
        /// a T, and the message. The directory is created on demand, and any IO failure is dropped
        /// so logging never throws.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DebugLogFile));
                System.IO.File.AppendAllText(DebugLogFile, string.Format("{0:yyyy/M/d HH:mm:ss.fff} | T{1} | {2}{3}", DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, msg, Environment.NewLine));
            }
            catch { }
        }

        private static string Describe(Exception ex)
        {
            if (ex == null) return "";
            // Inner exceptions are appended recursively, so a two-level chain yields type and
            // message of the outer exception, then the inner-exception label, then type and
            // message of the inner one.
            return ex.GetType().Name + ": " + ex.Message + (ex.InnerException != null ? " | 内部: " + Describe(ex.InnerException) : "");
        }

        /// <summary>
        /// Requests and replies both carry this key. Messages without it are left to other
        /// WebMessageReceived handlers.
        /// </summary>
        private const string Marker = "__poRpc";

        private static readonly ConditionalWeakTable<CoreWebView2, Dispatcher> Dispatchers =
            new ConditionalWeakTable<CoreWebView2, Dispatcher>();

        private sealed class Dispatcher
        {
            private readonly CoreWebView2 _core;
            /// <summary>
            /// Host names match regardless of case. Reads and writes go through lock (_hosts).
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<string, object> _hosts =
                new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // 建分发器时的 UI 线程同步上下文，用于把 PostWebMessageAsJson 投回 UI 线程
            private readonly System.Threading.SynchronizationContext _uiCtx;

            internal Dispatcher(CoreWebView2 core)
            {
                _core = core;
                // Captured from whichever thread made the first Register call for this core, so
                // that call should be on the WebView's UI thread. It is null on a thread without a
                // context.
                _uiCtx = System.Threading.SynchronizationContext.Current;
                core.WebMessageReceived += OnMessage;
            }

            internal void AddHost(string name, object bridge)
            {
                lock (_hosts) { _hosts[name] = bridge; }
            }

            private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
            {
                string json;
                try
                {
                    json = e.WebMessageAsJson;
                    // The substring test skips parsing for plain messages, such as the 'save'
                    // strings, that lack the marker. HandleAsync checks for the key again after
                    // parsing because the text could appear elsewhere in the JSON.
                    if (string.IsNullOrEmpty(json) || json.IndexOf(Marker, StringComparison.Ordinal) < 0) return;
                }
                catch (Exception ex) { Log("读取 WebMessage 失败 | " + Describe(ex)); return; }
                // 异步处理，不阻塞 UI
                try
                {
                    // HandleAsync is not awaited. The continuation reads the exception of a
                    // faulted task so it is observed rather than left unobserved.
                    HandleAsync(json).ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception ex) { Log("分发同步段异常 | " + Describe(ex)); }
            }

            private async Task HandleAsync(string json)
            {
                object id = null; string host = null, method = null; object[] rawArgs = null;
                try
                {
                    // JavaScriptSerializer turns a JSON object into Dictionary<string, object> and
                    // an array into object[]. A non-object request, or one missing the marker key,
                    // ends here with no reply.
                    var req = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                    if (req == null || !req.ContainsKey(Marker)) return;
                    object o; if (req.TryGetValue("id", out o)) id = o;
                    if (req.TryGetValue("host", out o)) host = o as string;
                    if (req.TryGetValue("method", out o)) method = o as string;
                    if (req.TryGetValue("args", out o)) rawArgs = o as object[];
                    // A missing or non-array args value means no arguments, so only zero-parameter
                    // methods can match.
                    if (rawArgs == null) rawArgs = new object[0];
                }
                catch (Exception ex) { Log("解析请求失败 | " + Describe(ex)); return; }

                object result = null; string error = null;
                // Because of ConfigureAwait(false), Reply may run on a thread-pool thread; this is
                // why Post marshals back to the UI thread.
                try { result = await InvokeAsync(host, method, rawArgs).ConfigureAwait(false); }
                catch (Exception ex) { error = Describe(ex); Log("调用失败 " + host + "." + method + " | " + error); }
                // The id is echoed unchanged so the page can match the reply to its request. Any
                // invocation error becomes ok false with its description.
                Reply(id, error == null, result, error);
            }

            /// <summary>
            /// 按名字找公有方法并调用。async 桥接方法（返回 Task）也支持：等它跑完再取结果。
            /// </summary>
            private async Task<object> InvokeAsync(string host, string method, object[] rawArgs)
            {
                object target;
                // A null host is looked up as the empty string. That matches no registered name,
                // since Register rejects empty names.
                lock (_hosts) { if (!_hosts.TryGetValue(host ?? "", out target)) target = null; }
                if (target == null) throw new InvalidOperationException("未注册的桥接对象: " + host);
                // Overloads are told apart only by parameter count. When several methods share the
                // name and count, the first one GetMethods returns wins.
                MethodInfo m = FindMethod(target.GetType(), method, rawArgs.Length);
                if (m == null) throw new MissingMethodException(host + "." + method + " (参数 " + rawArgs.Length + " 个)");
                ParameterInfo[] ps = m.GetParameters();
                object[] args = new object[ps.Length];
                // FindMethod guarantees rawArgs has exactly ps.Length items, so this indexing
                // stays in range.
                for (int i = 0; i < ps.Length; i++) args[i] = ConvertArg(rawArgs[i], ps[i].ParameterType);
                object ret;
                try { ret = m.Invoke(target, args); }
                catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }
                Task task = ret as Task;
                if (task == null) return ret;
                await task.ConfigureAwait(false);
                // After the await, a generic task type's Result is read by reflection; for
                // example, a Task<int> completing with 5 replies 5. A non-generic task type gives
                // null.
                Type tt = task.GetType();
                if (!tt.IsGenericType) return null;
                PropertyInfo p = tt.GetProperty("Result");
                return p == null ? null : p.GetValue(task);
            }

            private static MethodInfo FindMethod(Type type, string name, int argCount)
            {
                if (string.IsNullOrEmpty(name)) return null;
                MethodInfo[] all = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);
                for (int i = 0; i < all.Length; i++)
                {
                    MethodInfo m = all[i];
                    // Methods declared on object, such as ToString or GetHashCode, are never
                    // callable from the page.
                    if (m.DeclaringType == typeof(object)) continue;
                    if (m.GetParameters().Length != argCount) continue;
                    // The name match ignores case, so a page call to getName finds GetName.
                    if (string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) return m;
                }
                return null;
            }

            private static object ConvertArg(object raw, Type target)
            {
                // String parameters accept any raw value via ToString; for example, the number 42
                // becomes "42". Null stays null.
                if (target == typeof(string)) return raw == null ? null : raw as string ?? raw.ToString();
                if (target == typeof(object)) return raw;
                // A missing value gives the type's default, for example 0 for an int parameter or
                // false for a bool.
                if (raw == null) return target.IsValueType ? Activator.CreateInstance(target) : null;
                if (target.IsInstanceOfType(raw)) return raw;
                // JSON numbers arrive as int, long or decimal, so numeric parameters are converted
                // with invariant culture; for example, raw 3 for a double parameter becomes 3.0.
                if (target == typeof(bool)) return Convert.ToBoolean(raw, CultureInfo.InvariantCulture);
                if (target == typeof(int)) return Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                if (target == typeof(long)) return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                if (target == typeof(double)) return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                // Enums accept the underlying numeric value; for example, 1 becomes the member
                // whose value is 1.
                if (target.IsEnum) return Enum.ToObject(target, raw);
                // 其余靠 Convert.ChangeType，转换不了就抛 InvalidCastException，由上层回 ok:false
                return Convert.ChangeType(raw, target, CultureInfo.InvariantCulture);
            }

            private void Reply(object id, bool ok, object result, string error)
            {
                string js;
                try
                {
                    Dictionary<string, object> reply = new Dictionary<string, object>();
                    // The reply is the marker set to 1, plus id and ok, plus result on success or
                    // error on failure. A null error gets a default text.
                    reply[Marker] = 1;
                    reply["id"] = id;
                    reply["ok"] = ok;
                    if (ok) reply["result"] = result; else reply["error"] = error ?? "未知错误";
                    // If the result cannot be serialized, the failure is logged and no reply is
                    // posted, so the page's request gets no answer.
                    js = new JavaScriptSerializer().Serialize(reply);
                }
                catch (Exception ex) { Log("序列化响应失败 | " + Describe(ex)); return; }
                Post(js);
            }

            // 回包投到 UI 线程：PostWebMessageAsJson 须在 CoreWebView2 所属线程调用
            private void Post(string json)
            {
                System.Threading.SynchronizationContext ctx = _uiCtx;
                // There are three cases. A captured context that is not current gets the push
                // posted to it. With no captured context, the push falls back to UiInvoke, and to
                // a direct push if that throws. Already running on the captured context, the push
                // happens directly.
                if (ctx != null && !ReferenceEquals(System.Threading.SynchronizationContext.Current, ctx))
                {
                    try { ctx.Post(state => Push((string)state), json); }
                    catch (Exception ex) { Log("投递 UI 线程失败 | " + Describe(ex)); }
                }
                else if (ctx == null)
                {
                    try { WebViewHostBase.UiInvoke(() => Push(json)); }
                    catch (Exception ex) { Log("UiInvoke 兜底失败 | " + Describe(ex)); Push(json); }
                }
                else Push(json);
            }

            private void Push(string json)
            {
                // Posting failures are logged and dropped, and the page then gets no reply.
                try { _core.PostWebMessageAsJson(json); }
                catch (Exception ex) { Log("PostWebMessageAsJson 失败 | " + Describe(ex)); }
            }
        }
    }
}
