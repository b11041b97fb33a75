using System.Collections.Concurrent;
using System.Net.WebSockets;
using Renlarex;

namespace SolviVel;

public static partial class SelfTestRithmic
{
    internal sealed partial class MockRithmic
    {
        // Answers one request frame received on connection c.
        async Task HandleAsync(Conn c, byte[] bytes)
        {
            // Silent drops every frame without parsing, replying or counting.
            if (Silent)
                return;
            var env = QuataroEnvelope.Parser.ParseFrom(bytes);
            // The request's user words are echoed only on the reply that ends an exchange, so the
            // client can match it.
            var words = env.UserMsg.ToArray();
            switch (env.TemplateId)
            {
                case 16: // system list; the connection is closed after the answer
                {
                    Interlocked.Increment(ref SystemQuestions);
                    var sr = new ResponseRithmicSystemInfo { TemplateId = 17 };
                    sr.UserMsg.Add(words);
                    sr.RpCode.Add("0");
                    // A hidden system still answers with code 0, just with an empty list.
                    if (!HideSystem)
                        sr.SystemName.Add(Systems);
                    await SendAsync(c, sr);
                    // Closing happens only after the answer is sent. Close failures are ignored so
                    // the handler still returns.
                    try { await c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                    catch { }
                    break;
                }
                case 20: // system -> gateways; the connection is closed after the answer
                {
                    Interlocked.Increment(ref GatewayQuestions);
                    var qsys = RequestRithmicSystemGatewayInfo.Parser.ParseFrom(bytes).SystemName;
                    var gr = new ResponseRithmicSystemGatewayInfo { TemplateId = 21 };
                    gr.UserMsg.Add(words);
                    gr.RpCode.Add("0");
                    // An unknown system also gets an empty gateway list with code 0, not an error.
                    if (!HideSystem && Gateways.TryGetValue(qsys, out var gws))
                        foreach (var (gwName, gwUri) in gws)
                        {
                            gr.GatewayName.Add(gwName);
                            gr.GatewayUri.Add(gwUri);
                        }
                    await SendAsync(c, gr);
                    try { await c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                    catch { }
                    break;
                }
                case 10: // login
                {
                    var lm = RequestLogin.Parser.ParseFrom(bytes);
                    // The delay runs before the PnlDown check, so a down plant hangs first and
                    // then drops.
                    if (PnlLoginDelayMs > 0 && lm.InfraType == RequestLogin.Types.SysInfraType.PnlPlant)
                        await Task.Delay(PnlLoginDelayMs);
                    // The socket is aborted with no reply and before any counter moves, so these
                    // attempts are not counted as logins.
                    if (PnlDown && lm.InfraType == RequestLogin.Types.SysInfraType.PnlPlant)
                    {
                        try { c.Ws.Abort(); } catch { }
                        break;
                    }
                    // Counted before every rejection path, so rejected, silent and failed logins
                    // all count.
                    Interlocked.Increment(ref LoginAttempts);
                    AttemptsByUser.AddOrUpdate(lm.User, 1, (_, k) => k + 1);
                    if (lm.InfraType == RequestLogin.Types.SysInfraType.OrderPlant)
                        OrderLoginsTried.Enqueue((lm.User, lm.SystemName));
                    // A rejected user gets a Reject (75) carrying the configured code, not a login
                    // response.
                    if (RejectUsers.TryGetValue(lm.User, out var rej))
                    {
                        var rj = new Reject { TemplateId = 75 };
                        rj.UserMsg.Add(words);
                        rj.RpCode.Add(rej);
                        await SendAsync(c, rj);
                        break;
                    }
                    var lr = new ResponseLogin { TemplateId = 11 };
                    lr.UserMsg.Add(words);
                    if (EchoPasswordUsers.ContainsKey(lm.User))
                    {
                        lr.RpCode.Add("7");
                        lr.RpCode.Add("invalid password " + lm.Password);
                        await SendAsync(c, lr);
                        break;
                    }
                    if (NoApiUsers.ContainsKey(lm.User))
                    {
                        lr.RpCode.Add("13");
                        lr.RpCode.Add("permission denied");
                        await SendAsync(c, lr);
                        break;
                    }
                    // When per-system users are configured, the user must be listed under the
                    // requested system. An unknown system yields an empty map, so every login to
                    // it fails.
                    var all = UsersBySystem.IsEmpty ? Users
                        : UsersBySystem.TryGetValue(lm.SystemName, out var bySystem) ? bySystem : new ConcurrentDictionary<string, string[]>();
                    // Configured words replace "invalid login" for unknown users. This check
                    // precedes the silent check, so an unknown silent user still gets an answer.
                    if (!all.TryGetValue(lm.User, out var pw) && UnknownUserWords is { } unk)
                    {
                        lr.RpCode.Add(unk);
                        await SendAsync(c, lr);
                        break;
                    }
                    if (SilentLoginUsers.ContainsKey(lm.User))
                        break;
                    // Any one of the user's listed passwords is accepted.
                    if (!all.TryGetValue(lm.User, out pw) || !pw.Contains(lm.Password))
                    {
                        lr.RpCode.Add("7");
                        lr.RpCode.Add("invalid login");
                        await SendAsync(c, lr);
                        break;
                    }
                    LastAppName = lm.AppName;
                    c.Infra = (int)lm.InfraType;
                    c.User = lm.User;
                    // Login ordinals only grow, which makes them the age order for push-outs.
                    c.Since = Interlocked.Increment(ref loginCount);
                    lock (Logins) Logins.Add(c.Infra);
                    lock (LoginLog) LoginLog.Add((c.User, c.Infra));
                    lr.RpCode.Add("0");
                    lr.FcmId = "F";
                    lr.IbId = "I";
                    lr.HeartbeatInterval = 2;
                    // the reply must precede any push-out
                    await SendAsync(c, lr);
                    // repeated authentication pushes out the oldest live sessions of the same
                    // type, never the one arriving now
                    var cap = SessionCap;
                    // Only order-plant logins are capped. A cap of zero or less turns push-outs
                    // off.
                    if (cap > 0 && c.Infra == (int)RequestLogin.Types.SysInfraType.OrderPlant)
                    {
                        // The arriving session is excluded by its login ordinal, so a re-login can
                        // never push itself out. Only live sessions of the same infra type
                        // compete.
                        var older = conns.Keys.Where(o => o.Infra == (int)lm.InfraType && o.Since != c.Since && o.Alive)
                            .OrderBy(o => o.Since).ToList();
                        // Trims so at most cap order-plant sessions stay live, counting the new
                        // one. With cap 2 and three older live sessions, 3 + 1 - 2 = 2 of the
                        // oldest are pushed out. With no older session, 0 + 1 - 2 = -1 is clamped
                        // to 0.
                        foreach (var o in older.Take(Math.Max(0, older.Count + 1 - cap)))
                        {
                            var pushed = o;
                            // A zeroed ordinal marks the session as pushed out before it is logged
                            // off.
                            pushed.Since = 0;
                            Interlocked.Increment(ref SessionsPushedOut);
                            await LogOutAsync(pushed);
                        }
                    }
                    break;
                }
                case 18: // heartbeat
                {
                    var hb = new ResponseHeartbeat { TemplateId = 19 };
                    hb.RpCode.Add("0");
                    await SendAsync(c, hb);
                    break;
                }
                // The session count here is fixed at 2, whatever SessionCap is.
                case 300: // login info
                {
                    var li = new ResponseLoginInfo
                    {
                        TemplateId = 301,
                        OpMaxSessionCount = 2,
                    };
                    li.UserMsg.Add(words);
                    li.RpCode.Add("0");
                    await SendAsync(c, li);
                    break;
                }
                case 302: // list accounts
                {
                    // A user with no configured accounts sees the single account DEMO1.
                    string[] userAccounts = AccountsOf.TryGetValue(c.User, out var owned) ? owned : ["DEMO1"];
                    foreach (var accountId in userAccounts)
                    {
                        // The default route F/I matches the firm and IB ids sent in the login
                        // reply.
                        var route = AccountFirm.TryGetValue(accountId, out var fw) ? fw : ("F", "I");
                        await SendAsync(c, new ResponseAccountList
                        {
                            TemplateId = 303,
                            AccountId = accountId,
                            AccountName = "Eval",
                            FcmId = route.Item1,
                            IbId = route.Item2,
                        });
                    }
                    // The rows carry no code. This empty response with user words and code 0 ends
                    // the list.
                    var aend = new ResponseAccountList { TemplateId = 303 };
                    aend.UserMsg.Add(words);
                    aend.RpCode.Add("0");
                    await SendAsync(c, aend);
                    break;
                }
                case 310: // list trade routes
                {
                    // routes are keyed "fcm|ib"; the system is left unset
                    foreach (var (firm, routes) in FirmRoutes)
                    {
                        // Each key must contain '|', or ids[1] throws.
                        var ids = firm.Split('|');
                        foreach (var (exchange, tradeRoute) in routes)
                        {
                            var tr = new ResponseTradeRoutes { TemplateId = 311, FcmId = ids[0], IbId = ids[1], Exchange = exchange, TradeRoute = tradeRoute, Status = "UP", IsDefault = true };
                            await SendAsync(c, tr);
                        }
                    }
                    var tend = new ResponseTradeRoutes { TemplateId = 311 };
                    tend.UserMsg.Add(words);
                    tend.RpCode.Add("0");
                    await SendAsync(c, tend);
                    break;
                }
                case 308: // subscribe for order updates
                {
                    var request = RequestSubscribeForOrderUpdates.Parser.ParseFrom(bytes);
                    var account = AccountOf(request.HasAccountId ? request.AccountId : "", request.HasFcmId && request.HasIbId);
                    // Counted before the silent and reject checks, so unanswered and refused
                    // subscriptions count too.
                    OrderSubscriptions.AddOrUpdate(account, 1, (_, n) => n + 1);
                    if (SilentOrderUpdatesFor.ContainsKey(account))
                        break;
                    var au = new ResponseSubscribeForOrderUpdates { TemplateId = 309 };
                    au.UserMsg.Add(words);
                    if (RejectSubscriptionFor.ContainsKey(account))
                    {
                        au.RpCode.Add("5");
                        au.RpCode.Add("account disabled");
                        await SendAsync(c, au);
                        break;
                    }
                    // Flags are set only on success, after the rejection check.
                    c.OrderUpdates = true;
                    c.OrderAccounts[account] = true;
                    au.RpCode.Add("0");
                    await SendAsync(c, au);
                    // After the ack, open orders are replayed; "*" matches every account.
                    foreach (var o in orders.Values.Where(o => o.Open && (account == "*" || o.Account == account)))
                        await SendAsync(c, Notify(o, RithmicOrderNotification.Types.NotifyType.Open, "open", true));
                    break;
                }
                case 320: // show orders
                {
                    var request = RequestShowOrders.Parser.ParseFrom(bytes);
                    var account = AccountOf(request.HasAccountId ? request.AccountId : "", request.HasFcmId && request.HasIbId);
                    var reply = new ResponseShowOrders { TemplateId = 321 };
                    reply.UserMsg.Add(words);
                    // A disabled account takes precedence over the no-data answer.
                    if (RejectSubscriptionFor.ContainsKey(account))
                    {
                        reply.RpCode.Add("5");
                        reply.RpCode.Add("account disabled");
                    }
                    else if (NoDataShowOrdersFor.ContainsKey(account))
                    {
                        reply.RpCode.Add("7");
                        reply.RpCode.Add("no data");
                    }
                    else
                        reply.RpCode.Add("0");
                    await SendAsync(c, reply);
                    break;
                }
                case 400: // pnl subscription
                {
                    var request = RequestPnLPositionUpdates.Parser.ParseFrom(bytes);
                    var account = AccountOf(request.HasAccountId ? request.AccountId : "", request.HasFcmId && request.HasIbId);
                    PnlSubscriptions.AddOrUpdate(account, 1, (_, n) => n + 1);
                    if (SilentPnlUpdatesFor.ContainsKey(account))
                        break;
                    var pr = new ResponsePnLPositionUpdates { TemplateId = 401 };
                    pr.UserMsg.Add(words);
                    if (RejectSubscriptionFor.ContainsKey(account))
                    {
                        pr.RpCode.Add("5");
                        pr.RpCode.Add("account disabled");
                        await SendAsync(c, pr);
                        break;
                    }
                    c.Pnl = true;
                    c.PnlAccounts[account] = true;
                    pr.RpCode.Add("0");
                    await SendAsync(c, pr);
                    break;
                }
                case 402: // position snapshot request
                {
                    Interlocked.Increment(ref PnlSnapshots);
                    var request = RequestPnLPositionSnapshot.Parser.ParseFrom(bytes);
                    var account = AccountOf(request.HasAccountId ? request.AccountId : "", request.HasFcmId && request.HasIbId);
                    lock (SnapshotAccounts) SnapshotAccounts.Add(account);
                    var reply = new ResponsePnLPositionSnapshot { TemplateId = 403 };
                    reply.UserMsg.Add(words);
                    // On failure one row is still sent before the error reply, giving the client a
                    // partial snapshot to discard. The all-accounts marker "*" is reported as
                    // DEMO1.
                    if (SnapshotFails || RejectSubscriptionFor.ContainsKey(account))
                    {
                        await SendAsync(c, Row(account == "*" ? "DEMO1" : account, "ESZ6", "CME", 5, true));
                        reply.RpCode.Add("5");
                        reply.RpCode.Add(SnapshotFails ? "snapshot unavailable" : "account disabled");
                        await SendAsync(c, reply);
                        break;
                    }
                    // A per-account delay overrides the global one.
                    var pause = SnapshotDelayFor.TryGetValue(account, out var d) ? d : SnapshotDelayMs;
                    if (pause > 0)
                        await Task.Delay(pause);
                    // Flat positions are skipped.
                    foreach (var (key, qty) in positions.Where(p => p.Value != 0))
                    {
                        var (acc, symbol) = Split(key);
                        if (account != "*" && acc != account)
                            continue;
                        await SendAsync(c, Row(acc, symbol, "CME", qty, true));
                    }
                    // an update that landed mid-snapshot waits until the snapshot is done
                    if (LiveRowBeforeSnapshotEnd.TryRemove(account, out var pending))
                    {
                        positions[Key(account, pending.Item1)] = pending.Item2;
                        await BroadcastAsync(Row(account, pending.Item1, "CME", pending.Item2, false), account);
                    }
                    reply.RpCode.Add("0");
                    await SendAsync(c, reply);
                    break;
                }
                case 312: // new order
                {
                    var req = RequestNewOrder.Parser.ParseFrom(bytes);
                    lock (NewOrders) NewOrders.Add(req);
                    // Ignored orders are still recorded in NewOrders but get no reply, no order
                    // and no notification.
                    if (IgnoreOrders > 0)
                    {
                        IgnoreOrders--;
                        break;
                    }
                    var rn = new ResponseNewOrder { TemplateId = 313 };
                    rn.UserMsg.Add(words);
                    // An empty account counts as missing. This check runs before the quantity
                    // limit.
                    if (!req.HasAccountId || req.AccountId.Length == 0 || !req.HasFcmId || !req.HasIbId)
                    {
                        Interlocked.Increment(ref RequestsWithoutAccount);
                        rn.RpCode.Add("8");
                        rn.RpCode.Add("account not specified");
                        await SendAsync(c, rn);
                        break;
                    }
                    // 50 is the largest quantity accepted; 51 is rejected.
                    if (req.Quantity > 50)
                    {
                        rn.RpCode.Add("3");
                        rn.RpCode.Add("quantity exceeds limit");
                        await SendAsync(c, rn);
                        break;
                    }
                    var o = new MockOrder { Account = req.AccountId, Basket = Interlocked.Increment(ref nextBasket).ToString(), Tag = req.UserTag, Symbol = req.Symbol, Exchange = req.Exchange, Qty = req.Quantity, PriceType = (int)req.PriceType, Side = (int)req.TransactionType, Price = req.Price, Trigger = req.TriggerPrice };
                    orders[o.Basket] = o;
                    rn.RpCode.Add("0");
                    rn.BasketId = o.Basket;
                    // Only the response is swallowed. The order is stored and its notifications
                    // still go out.
                    if (SwallowReplies > 0)
                        SwallowReplies--;
                    else
                        await SendAsync(c, rn);
                    await BroadcastAsync(Notify(o, RithmicOrderNotification.Types.NotifyType.OrderRcvdFromClnt, "Order received from client", false));
                    // exchange rejection
                    if (req.Symbol.StartsWith("MNQ"))
                    {
                        o.Open = false;
                        await BroadcastAsync(Exchange(o, ExchangeOrderNotification.Types.NotifyType.Reject, n => n.Text = "Instrument not permitted"));
                        var crej = Notify(o, RithmicOrderNotification.Types.NotifyType.Complete, "complete", false);
                        crej.CompletionReason = "R"; // rejected
                        await BroadcastAsync(crej);
                        break;
                    }
                    await BroadcastAsync(Notify(o, RithmicOrderNotification.Types.NotifyType.Open, "open", false));
                    // Only market orders fill at once. Other price types stay open.
                    if (req.PriceType == RequestNewOrder.Types.PriceType.Market)
                        await FillAsync(o.Basket, 20000);
                    break;
                }
                case 314: // modify
                {
                    var req = RequestModifyOrder.Parser.ParseFrom(bytes);
                    lock (Modifies) Modifies.Add(req);
                    var ro = new ResponseModifyOrder { TemplateId = 315, BasketId = req.BasketId };
                    ro.UserMsg.Add(words);
                    // Missing routing fields are counted but not rejected here. The lookup still
                    // needs the account to match, so a missing account finds no order, since
                    // stored orders always have a non-empty one.
                    if (!req.HasAccountId || !req.HasFcmId || !req.HasIbId)
                        Interlocked.Increment(ref RequestsWithoutAccount);
                    if (!orders.TryGetValue(req.BasketId, out var o) || !o.Open || o.Account != req.AccountId)
                    {
                        ro.RpCode.Add("6");
                        ro.RpCode.Add("order not found");
                        await SendAsync(c, ro);
                        break;
                    }
                    ro.RpCode.Add("0");
                    await SendAsync(c, ro);
                    o.Qty = req.Quantity;
                    // Price and trigger change only when sent. The quantity is always taken from
                    // the request.
                    if (req.HasPrice) o.Price = req.Price;
                    if (req.HasTriggerPrice) o.Trigger = req.TriggerPrice;
                    await BroadcastAsync(Notify(o, RithmicOrderNotification.Types.NotifyType.ModifyRcvdFromClnt, "Modify received from client", false));
                    await BroadcastAsync(Notify(o, RithmicOrderNotification.Types.NotifyType.Modified, "open", false));
                    break;
                }
                case 316: // cancel
                {
                    var req = RequestCancelOrder.Parser.ParseFrom(bytes);
                    lock (Cancels) Cancels.Add(req);
                    var rc = new ResponseCancelOrder { TemplateId = 317, BasketId = req.BasketId };
                    rc.UserMsg.Add(words);
                    if (!req.HasAccountId || !req.HasFcmId || !req.HasIbId)
                        Interlocked.Increment(ref RequestsWithoutAccount);
                    if (!orders.TryGetValue(req.BasketId, out var o) || !o.Open || o.Account != req.AccountId)
                    {
                        rc.RpCode.Add("6");
                        rc.RpCode.Add("order not found");
                        await SendAsync(c, rc);
                        break;
                    }
                    rc.RpCode.Add("0");
                    await SendAsync(c, rc);
                    // The order is closed before notifying, so a repeated cancel gets "order not
                    // found".
                    o.Open = false;
                    await BroadcastAsync(Notify(o, RithmicOrderNotification.Types.NotifyType.CancelRcvdFromClnt, "Cancel received from client", false));
                    await BroadcastAsync(Exchange(o, ExchangeOrderNotification.Types.NotifyType.Cancel, _ => { }));
                    var n = Notify(o, RithmicOrderNotification.Types.NotifyType.Complete, "complete", false);
                    n.CompletionReason = "C"; // canceled
                    await BroadcastAsync(n);
                    break;
                }
            }
        }
    }
}
