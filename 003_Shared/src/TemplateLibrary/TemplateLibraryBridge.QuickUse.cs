/*
 * Handles a "quick use" request for a template and polls the order status of a pending template
 * payment. QuickUseTemplateAsync parses the JSON request, blocks overlapping clicks with
 * _tplQuickBusy, and calls UseTemplate. It then branches on the first true flag in the response:
 * done, member, quota or pay. If none is set, it shows an error box. The pay branch passes its
 * uuid and the serialized request to OpenTplPay. PollTplPayOnceAsync checks the order for
 * _tplPayUuid and, once it is paid, closes the payment window and calls FinishTplPayAsync. Dialogs
 * go through _host.InvokeOnUiThread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyraBex.Shared.TemplateLibrary
{
    public partial class TemplateLibraryBridge
    {
        // ---------------- 模板支付轮询（查订单状态，已支付则关支付窗并继续使用）----------------
        private async Task PollTplPayOnceAsync()
        {
            // Returns early if an earlier poll is still awaiting or no payment uuid is set, so
            // status checks never overlap.
            if (_tplPollBusy || string.IsNullOrEmpty(_tplPayUuid)) return;
            _tplPollBusy = true;
            try
            {
                var status = TryParseObj(await PollOrderStatus(_tplPayUuid));
                // A status response that fails IsUseOk closes the payment window with reason
                // "auth_error" instead of waiting for the next poll.
                if (!IsUseOk(status))
                {
                    CloseTplPay("auth_error");
                    return;
                }
                object paid;
                // Only a real boolean true counts as paid; a missing key or any other value leaves
                // the window open for a later poll.
                if (status != null && status.TryGetValue("paid", out paid) && paid is bool && (bool)paid)
                {
                    CloseTplPay("paid");
                    await FinishTplPayAsync();
                }
            }
            catch (Exception ex)
            {
                Log("模板支付轮询异常: " + ex.GetType().Name + " | " + ex.Message);
            }
            finally
            {
                // Cleared in finally so that a thrown exception cannot block every later poll.
                _tplPollBusy = false;
            }
        }

        // ---------------- 快速使用模板（免费 / 会员 / 文件数不足 / 付费 四种结果）----------------
        private async Task QuickUseTemplateAsync(string json)
        {
            Log("QuickUseTemplate json=" + Truncate(json ?? "", 500));
            try
            {
                var p = TryParseObj(json);
                if (p == null)
                {
                    Log("QuickUseTemplate 参数解析失败");
                    return;
                }
                string chartId = Str(p, "chartId");
                if (string.IsNullOrEmpty(chartId))
                {
                    Log("QuickUseTemplate 缺 chartId");
                    return;
                }
                // Checked after validation, so a malformed click is only logged and never waits on
                // or sets the busy flag.
                if (_tplQuickBusy)
                {
                    Log("QuickUseTemplate 上一条处理中，忽略本次点击");
                    return;
                }
                string act = Str(p, "act");
                // When act is not one of the three known values, it is derived from the label:
                // "VIP免费" gives vip, "免费" gives free, and anything else, including an empty label,
                // gives buy.
                if (act != "free" && act != "vip" && act != "buy")
                {
                    string label = Str(p, "priceLabel");
                    act = label == "VIP免费" ? "vip" : label == "免费" ? "free" : "buy";
                }
                _tplQuickBusy = true;
                try
                {
                    // "action" sends the raw act field, not the derived act; the derived value is
                    // used only for the tracking calls below.
                    string useJson = _js.Serialize(new Dictionary<string, object>
                    {
                        { "chartId", chartId },
                        { "category", Str(p, "category") },
                        { "kind", Str(p, "kind") },
                        { "action", Str(p, "act") },
                        { "folderId", Str(p, "folderId") },
                    });
                    var r = TryParseObj(await UseTemplate(useJson));
                    if (!IsUseOk(r))
                    {
                        // The message shown uses msg first, then error, then a generic retry text
                        // when r is null or both are empty.
                        string msg = r != null && !string.IsNullOrEmpty(Str(r, "msg")) ? Str(r, "msg")
                            : r != null && !string.IsNullOrEmpty(Str(r, "error")) ? Str(r, "error")
                            : "使用失败，请稍后重试";
                        _host.InvokeOnUiThread(new Action(() =>
                        {
                            try { MessageBox.Show(null, msg, "使用模板", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); } catch { }
                        }));
                        return;
                    }

                    object v;
                    // The flags are tested in the order done, member, quota, pay, and the first
                    // one that is boolean true decides the outcome.
                    if (r.TryGetValue("done", out v) && v is bool && (bool)v)
                    {
                        Log("QuickUseTemplate done → 已克隆并打开编辑器");
                        TrackTplUseFlow("quick", act, "free_ok", chartId);
                        return;
                    }

                    if (r.TryGetValue("member", out v) && v is bool && (bool)v)
                    {
                        Log("QuickUseTemplate member → 直接弹会员权益弹窗");
                        TrackTplUseFlow("quick", act, "vip_member", chartId);
                        try { AnalyticsTracker.NoteUiSource("使用会员模板"); } catch { }
                        ShowMemberPrivilegeDialog();
                        return;
                    }

                    if (r.TryGetValue("quota", out v) && v is bool && (bool)v)
                    {
                        object b;
                        // The buy flag only picks the extra notice text and the "付费模板" or "免费模板"
                        // label passed to the quota dialog.
                        bool isBuy = r.TryGetValue("buy", out b) && b is bool && (bool)b;
                        Log("QuickUseTemplate quota → 弹文件数不足提示 buy=" + isBuy);
                        TrackTplUseFlow("quick", act, "quota_less", chartId);
                        string extra = isBuy ? "本模板需付费购买，请先开通会员后再购买使用。" : null;
                        _host.InvokeOnUiThread(new Action(() =>
                        {
                            try
                            {
                                FileQuotaDialog.Show(extra, "模板使用", isBuy ? "付费模板" : "免费模板", "使用会员模板", null);
                            }
                            catch (Exception ex)
                            {
                                Log("QuickUseTemplate quota 弹窗异常: " + ex.GetType().Name + " | " + ex.Message);
                            }
                        }));
                        return;
                    }

                    if (r.TryGetValue("pay", out v) && v is bool && (bool)v)
                    {
                        string uuid = Str(r, "uuid");
                        Log("QuickUseTemplate pay → OpenPay uuid=" + uuid);
                        // Without a uuid there is nothing to pay or poll, so it returns without
                        // tracking or opening a window.
                        if (string.IsNullOrEmpty(uuid)) return;
                        double price = 0d;
                        try
                        {
                            object pv;
                            // A missing or unconvertible price leaves price at 0.
                            if (r.TryGetValue("price", out pv)) price = Convert.ToDouble(pv);
                        }
                        catch { }
                        string qr = Str(r, "qr");
                        string priceLabel = Str(p, "priceLabel");
                        // Example: a price of 9.9 shows "￥" followed by TplMoneyOf(9.9); a price
                        // of 0 falls back to the request's priceLabel.
                        string priceText = price > 0d ? "￥" + TplMoneyOf(price) : priceLabel;
                        TrackTplUseFlow("quick", act, "pay_required", chartId);
                        TrackTplPayIntent("quick", act, chartId, price);
                        OpenTplPay(uuid, qr, priceText, null, useJson, price);
                        return;
                    }

                    // Reached when the response passed IsUseOk but set none of the four flags.
                    _host.InvokeOnUiThread(new Action(() =>
                    {
                        try { MessageBox.Show(null, "使用失败：未知响应", "使用模板", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); } catch { }
                    }));
                }
                finally
                {
                    // Runs on every return path above, so the next click is accepted even after a
                    // failure.
                    _tplQuickBusy = false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged here with any inner message and are not passed on to the
                // caller.
                Log("QuickUseTemplate 异常: " + ex.GetType().Name + " | " + ex.Message
                    + (ex.InnerException != null ? " | 内部: " + ex.InnerException.Message : ""));
            }
        }
    }
}
