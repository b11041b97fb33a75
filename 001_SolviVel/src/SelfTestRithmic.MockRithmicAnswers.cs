/*
 * Plays the server side of the Rithmic protocol: HandleAsync parses each incoming frame's
 * envelope, switches on its template id and writes replies through SendAsync, while settable
 * fields such as Silent, RejectUsers, SessionCap or SnapshotFails steer it into refusals, silence,
 * delays or dropped connections. A login stamps the connection with its user, infra type and login
 * order, and subscriptions mark which accounts a connection wants order or PnL news for. Orders
 * sit in the shared orders map keyed by basket id and positions in positions keyed
 * "account|symbol"; most order and PnL events fan out through BroadcastAsync to connections
 * subscribed to that account or to "*". Counters, queues and logs, updated with Interlocked or
 * under locks, record what clients sent.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Rti;

namespace SolviVel;

public static partial class SelfTestRithmic
{
    /// <summary>
    /// Answers the Rithmic questions a client asks: system and gateway info, logins,
    /// accounts, trade routes, orders and PnL.
    /// </summary>
    internal sealed partial class MockRithmic : IAsyncDisposable
    {
        /// <summary>
        /// Handles one inbound frame on connection c; several connections can run this at once,
        /// which is why counters use Interlocked and lists are locked. Template ids the switch does
        /// not list get no reply at all.
        /// </summary>
        private async Task HandleAsync(Conn c, byte[] bytes)
        {
            // With Silent set, every frame is dropped unanswered, so a client sees only its own
            // timeout.
            if (Silent) return;
            // The envelope is parsed first only to read TemplateId and UserMsg; each case then
            // parses the same bytes again as its own request type.
            var env = QuataroEnvelope.Parser.ParseFrom(bytes);
            // The request's UserMsg strings, copied here once and added to each reply that carries
            // codes, so a client can pair a reply with its request.
            var echo = env.UserMsg.ToArray();
            switch (env.TemplateId)
            {
                // Answers with the system names and then closes the output side, so this
                // connection serves this one question and no login follows on it.
                case 16: // RequestRithmicSystemInfo -> RithmicSystemInfo
                {
                    Interlocked.Increment(ref SystemQuestions);
                    var r = new Rti.ResponseRithmicSystemInfo
                    {
                        TemplateId = 17
                    };
                    r.UserMsg.Add(echo);
                    // The first RpCode entry is the result code; "0" is the only one used for
                    // success here.
                    r.RpCode.Add("0");
                    // A site that hides its systems hands back no names.
                    if (!HideSystem) r.SystemName.Add(Systems);
                    await SendAsync(c, r);
                    // Closing can fail if the peer has already gone; that is ignored because the
                    // answer has already been sent.
                    try { await c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                    catch { }
                    break;
                }
                // Gateways maps a system name to (gateway name, uri) pairs; an unknown system, or
                // HideSystem, still gets code "0" with empty lists.
                case 20: // RequestRithmicSystemGatewayInfo -> ResponseRithmicSystemGatewayInfo
                {
                    // The gateways of the system the request names.
                    Interlocked.Increment(ref GatewayQuestions);
                    var asked = Rti.RequestRithmicSystemGatewayInfo.Parser.ParseFrom(bytes).SystemName;
                    var r = new Rti.ResponseRithmicSystemGatewayInfo
                    {
                        TemplateId = 21
                    };
                    r.UserMsg.Add(echo);
                    r.RpCode.Add("0");
                    // GatewayName and GatewayUri are filled in step, so the same index in both
                    // lists describes one gateway.
                    if (!HideSystem && Gateways.TryGetValue(asked, out var urls))
                        foreach (var (gw, uri) in urls) { r.GatewayName.Add(gw); r.GatewayUri.Add(uri); }
                    await SendAsync(c, r);
                    // As with system info, this connection ends after its one answer.
                    try { await c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                    catch { }
                    break;
                }
                // Login outcomes are tried in order: PnL delay or drop, reject list, echoed
                // password, no API access, unknown user, silent user, wrong password, success.
                // Each failing branch either breaks after its own send or falls through to the
                // single send at the end of the case.
                case 10: // RequestLogin -> ResponseLogin  (a site's login plant)
                {
                    // The PnL-plant delay runs before the drop check, so with both set the client
                    // waits PnlLoginDelayMs and then loses the connection.
                    var m = Rti.RequestLogin.Parser.ParseFrom(bytes);
                    // A PnL plant may answer its login late, or drop the connection.
                    if (PnlLoginDelayMs > 0 && m.InfraType == Rti.RequestLogin.Types.SysInfraType.PnlPlant)
                        await Task.Delay(PnlLoginDelayMs);
                    if (PnlDown && m.InfraType == Rti.RequestLogin.Types.SysInfraType.PnlPlant)
                    {
                        // Abort tears the socket down without a close handshake; returning skips
                        // every counter below, so a dropped PnL login is not counted as an
                        // attempt.
                        try { c.Ws.Abort(); }
                        catch { }
                        return;
                    }
                    // Counted before any check, so refused and silent logins show up in
                    // LoginAttempts and AttemptsByUser too.
                    Interlocked.Increment(ref LoginAttempts);
                    // Per-user count: the first attempt stores 1, each later one adds 1.
                    AttemptsByUser.AddOrUpdate(m.User, 1, (_, n) => n + 1);
                    if (m.InfraType == Rti.RequestLogin.Types.SysInfraType.OrderPlant)
                        OrderLoginsTried.Enqueue((m.User, m.SystemName));
                    // A rejected user gets a Reject message with the configured codes instead of a
                    // ResponseLogin, then the case ends.
                    if (RejectUsers.TryGetValue(m.User, out var rejectCodes))
                    {
                        var reject = new Rti.Reject
                        {
                            TemplateId = 75
                        };
                        reject.UserMsg.Add(echo);
                        reject.RpCode.Add(rejectCodes);
                        await SendAsync(c, reject);
                        break;
                    }
                    var res = new Rti.ResponseLogin
                    {
                        TemplateId = 11
                    };
                    res.UserMsg.Add(echo);
                    // Both words go out as RpCode entries, "7" first and the text second, by way
                    // of the send at the end of the case.
                    if (EchoPasswordUsers.ContainsKey(m.User))
                    {
                        // A site that repeats the password in its reply words; the driver
                        // must branch on the code, not pass the words on.
                        res.RpCode.Add("7");
                        res.RpCode.Add($"invalid password {m.Password}");
                    }
                    else if (NoApiUsers.ContainsKey(m.User))
                    {
                        // A login profile cut off from the API: not a refused credential,
                        // a refused access.
                        res.RpCode.Add("13");
                        res.RpCode.Add("permission denied");
                    }
                    else
                    {
                        // A credential per site (UsersBySystem), else the one pair. A site
                        // with no entry is refused, not waved through.
                        var logins = UsersBySystem.IsEmpty ? Users
                            : UsersBySystem.TryGetValue(m.SystemName, out var bySite) ? bySite
                            : new ConcurrentDictionary<string, string[]>();
                        // An unknown user gets only the configured words as codes when
                        // UnknownUserWords is set; otherwise the lookup simply fails again below
                        // and the user gets "invalid login".
                        if (!logins.TryGetValue(m.User, out var pw) && UnknownUserWords is { } unknown)
                        {
                            res.RpCode.Add(unknown);
                            await SendAsync(c, res);
                            break;
                        }
                        // A silent user gets no reply at all, even with a correct password.
                        if (SilentLoginUsers.ContainsKey(m.User)) break;
                        // Each user maps to a list of accepted passwords, so any one of them logs
                        // in.
                        if (!logins.TryGetValue(m.User, out pw) || !pw.Contains(m.Password))
                        {
                            res.RpCode.Add("7");
                            res.RpCode.Add("invalid login");
                        }
                        else
                        {
                            // Kept for the self-test: which application name a connection
                            // logs in under.
                            LastAppName = m.AppName;
                            // Infra, User and Since mark the connection as logged in; Since is a
                            // running count, so a lower value means an earlier login.
                            c.Infra = (int)m.InfraType;
                            c.User = m.User;
                            c.Since = Interlocked.Increment(ref loginCount);
                            lock (Logins) Logins.Add(c.Infra);
                            lock (LoginLog) LoginLog.Add((c.User, c.Infra));
                            res.RpCode.Add("0");
                            res.FcmId = "F";
                            res.IbId = "I";
                            res.HeartbeatInterval = 2d;
                            // The success reply is sent here, and the break below skips the shared
                            // send, so the client gets exactly one ResponseLogin.
                            await SendAsync(c, res);
                            // A site with a session cap logs out the same user's oldest
                            // connections past it.
                            if (SessionCap > 0 && c.Infra == 2)
                            {
                                // Since > 0 leaves out connections already pushed out, and the new
                                // connection is excluded so it never logs itself out.
                                var same = conns.Keys
                                    .Where(g => g != c && g.Infra == 2 && g.Since > 0 && g.User == m.User)
                                    .OrderBy(g => g.Since).ToList();
                                foreach (var old in same.Take(Math.Max(0, same.Count + 1 - SessionCap)))
                                {
                                    // Zeroing Since before the awaited logout keeps a login racing
                                    // in meanwhile from picking the same connection again.
                                    old.Since = 0;
                                    Interlocked.Increment(ref SessionsPushedOut);
                                    await LogOutAsync(old);
                                }
                            }
                            break;
                        }
                    }
                    // Shared send for the failing login branches that fell through with their
                    // codes set.
                    await SendAsync(c, res);
                    break;
                }
                case 18: // RequestHeartbeat -> Response, as a live plant does when asked
                {
                    // Heartbeat replies carry only the code and no echoed UserMsg.
                    var r = new Rti.ResponseHeartbeat { TemplateId = 19 };
                    r.RpCode.Add("0");
                    await SendAsync(c, r);
                    break;
                }
                case 300: // RequestLoginInfo -> session caps
                {
                    // The session count here is fixed at 2 and does not follow SessionCap.
                    var r = new Rti.ResponseLoginInfo
                    {
                        TemplateId = 301,
                        OpMaxSessionCount = 2
                    };
                    r.UserMsg.Add(echo);
                    r.RpCode.Add("0");
                    await SendAsync(c, r);
                    break;
                }
                case 302: // RequestAccountList -> the accounts this user may trade
                {
                    // One message per account, then the terminating one.
                    var accounts = AccountsOf.TryGetValue(c.User, out var got) ? got : ["DEMO1"];
                    foreach (var id in accounts)
                    {
                        // Firm ids come from AccountFirm per account, else "F" and "I", the same
                        // pair a successful login reports.
                        var (fcm, ib) = AccountFirm.TryGetValue(id, out var f) ? f : ("F", "I");
                        // Per-account messages carry no UserMsg and no RpCode; only the closing
                        // message does.
                        await SendAsync(c, new Rti.ResponseAccountList
                        {
                            TemplateId = 303,
                            AccountId = id,
                            AccountName = "Eval",
                            FcmId = fcm,
                            IbId = ib
                        });
                    }
                    // The terminating one names no account and carries the codes.
                    var end = new Rti.ResponseAccountList { TemplateId = 303 };
                    end.UserMsg.Add(echo);
                    end.RpCode.Add("0");
                    await SendAsync(c, end);
                    break;
                }
                // Every firm's routes go out, whatever user or account asked; each route message
                // is marked UP and default.
                case 310: // RequestTradeRoutes -> which route an account trades its exchanges by (per firm)
                {
                    foreach (var (key, routes) in FirmRoutes)
                    {
                        // FirmRoutes keys are "fcm|ib"; each key must hold a '|' for firm[1] to
                        // exist.
                        var firm = key.Split('|');
                        foreach (var (exch, route) in routes)
                            await SendAsync(c, new Rti.ResponseTradeRoutes
                            {
                                TemplateId = 311,
                                FcmId = firm[0],
                                IbId = firm[1],
                                Exchange = exch,
                                TradeRoute = route,
                                Status = "UP",
                                IsDefault = true
                            });
                    }
                    // As with the account list, the codes and the echo ride only on the closing
                    // message.
                    var end = new Rti.ResponseTradeRoutes { TemplateId = 311 };
                    end.UserMsg.Add(echo);
                    end.RpCode.Add("0");
                    await SendAsync(c, end);
                    break;
                }
                case 308: // RequestSubscribeForOrderUpdates
                {
                    var req = Rti.RequestSubscribeForOrderUpdates.Parser.ParseFrom(bytes);
                    // The account counts as named only if it came with both firm ids; a bare id is
                    // kept but counted, a missing one becomes "*".
                    var account = AccountOf(req.HasAccountId ? req.AccountId : "",
                        req.HasFcmId && req.HasIbId);
                    // Counted before the silence check, so silently ignored subscriptions are
                    // still counted.
                    OrderSubscriptions.AddOrUpdate(account, 1, (_, n) => n + 1);
                    // An account in SilentOrderUpdatesFor gets no reply and no subscription.
                    if (!SilentOrderUpdatesFor.ContainsKey(account))
                    {
                        var r = new Rti.ResponseSubscribeForOrderUpdates { TemplateId = 309 };
                        r.UserMsg.Add(echo);
                        if (RejectSubscriptionFor.ContainsKey(account))
                        {
                            // Rejected for the account the request named - says which.
                            r.RpCode.Add("5");
                            // Refused subscriptions leave the connection's flags untouched, so no
                            // order news reaches it for that account.
                            r.RpCode.Add("account disabled");
                            await SendAsync(c, r);
                        }
                        else
                        {
                            // Both flags are needed by BroadcastAsync: OrderUpdates marks the
                            // connection as listening and OrderAccounts says for which accounts;
                            // "*" stands for all.
                            c.OrderUpdates = true;
                            c.OrderAccounts[account] = true;
                            r.RpCode.Add("0");
                            await SendAsync(c, r);
                            // The account's working orders are sent again on every subscribe.
                            foreach (var o in orders.Values.Where(x => x.Open && (account == "*" || x.Account == account)))
                                await SendAsync(c, Notify(o, Rti.RithmicOrderNotification.Types.NotifyType.Open, "open", true));
                        }
                    }
                    break;
                }
                case 320: // RequestShowOrders -> the account's working orders, once
                {
                    var req = Rti.RequestShowOrders.Parser.ParseFrom(bytes);
                    var account = AccountOf(req.HasAccountId ? req.AccountId : "",
                        req.HasFcmId && req.HasIbId);
                    // This reply carries only codes; no order rows are sent from this case.
                    var r = new Rti.ResponseShowOrders { TemplateId = 321 };
                    r.UserMsg.Add(echo);
                    // A disabled account outranks NoDataShowOrdersFor, so an account in both gets
                    // "5".
                    if (RejectSubscriptionFor.ContainsKey(account))
                    {
                        r.RpCode.Add("5");
                        r.RpCode.Add("account disabled");
                    }
                    else if (NoDataShowOrdersFor.ContainsKey(account))
                    {
                        r.RpCode.Add("7");
                        r.RpCode.Add("no data");
                    }
                    else
                        r.RpCode.Add("0");
                    await SendAsync(c, r);
                    break;
                }
                case 400: // RequestPnLPositionUpdates
                {
                    var req = Rti.RequestPnLPositionUpdates.Parser.ParseFrom(bytes);
                    var account = AccountOf(req.HasAccountId ? req.AccountId : "",
                        req.HasFcmId && req.HasIbId);
                    // Counted before the silence check, as with order subscriptions.
                    PnlSubscriptions.AddOrUpdate(account, 1, (_, n) => n + 1);
                    if (!SilentPnlUpdatesFor.ContainsKey(account))
                    {
                        var r = new Rti.ResponsePnLPositionUpdates { TemplateId = 401 };
                        r.UserMsg.Add(echo);
                        if (RejectSubscriptionFor.ContainsKey(account))
                        {
                            r.RpCode.Add("5");
                            r.RpCode.Add("account disabled");
                            await SendAsync(c, r);
                        }
                        else
                        {
                            // Pnl and PnlAccounts together decide which PnL updates BroadcastAsync
                            // sends here; "*" takes every account.
                            c.Pnl = true;
                            c.PnlAccounts[account] = true;
                            r.RpCode.Add("0");
                            await SendAsync(c, r);
                        }
                    }
                    break;
                }
                case 402: // RequestPnLPositionSnapshot -> the requested account's rows, once
                {
                    Interlocked.Increment(ref PnlSnapshots);
                    var snap = Rti.RequestPnLPositionSnapshot.Parser.ParseFrom(bytes);
                    var account = AccountOf(snap.HasAccountId ? snap.AccountId : "",
                        snap.HasFcmId && snap.HasIbId);
                    // Every snapshot request is logged with its resolved account, "*" for a
                    // nameless one, failing or not.
                    lock (SnapshotAccounts) SnapshotAccounts.Add(account);
                    var reply = new Rti.ResponsePnLPositionSnapshot { TemplateId = 403 };
                    reply.UserMsg.Add(echo);
                    // A forced failure and a disabled account take the same path; only the text of
                    // the second code differs.
                    if (SnapshotFails || RejectSubscriptionFor.ContainsKey(account))
                    {
                        // The snapshot fails after a row has gone out - but not the session.
                        await SendAsync(c, Row(account == "*" ? "DEMO1" : account, "ESZ6", "CME", 5, snapshot: true));
                        reply.RpCode.Add("5");
                        reply.RpCode.Add(SnapshotFails ? "snapshot unavailable" : "account disabled");
                        await SendAsync(c, reply);
                        break;
                    }
                    // A nameless request gets every account's rows, a named one its own.
                    var pause = SnapshotDelayFor.TryGetValue(account, out var per) ? per : SnapshotDelayMs;
                    if (pause > 0) await Task.Delay(pause);
                    // Keys are "account|symbol". The "|" in the prefix keeps one account from
                    // matching another whose name merely begins the same way. SnapshotLeavesOut
                    // sends a snapshot that names no row at all.
                    foreach (var kv in positions.Where(kv => !SnapshotLeavesOut && (account == "*" || kv.Key.StartsWith(account + "|"))))
                    {
                        // Split cuts at the first '|', so "A1|ESZ6" gives ("A1", "ESZ6").
                        var (acct, sym) = Split(kv.Key);
                        if (account == "*" || acct == account)
                            await SendAsync(c, Row(acct, sym, "CME", kv.Value, snapshot: true));
                    }
                    // A live update for an instrument this snapshot missed, published before
                    // the snapshot's answer - to every open subscription, the same way a live
                    // update goes out.
                    if (LiveRowBeforeSnapshotEnd.TryRemove(account, out var missed))
                    {
                        // The position is stored before the broadcast, so later snapshots include
                        // it; for "*" the key becomes "*|symbol".
                        positions[Key(account, missed.Symbol)] = missed.Net;
                        await BroadcastAsync(Row(account, missed.Symbol, "CME", missed.Net, snapshot: false), account);
                    }
                    reply.RpCode.Add("0");
                    // The closing reply goes out after the rows and any live update, so a client
                    // sees the live row before the snapshot ends.
                    await SendAsync(c, reply);
                    break;
                }
                case 312: // RequestNewOrder
                {
                    var m = Rti.RequestNewOrder.Parser.ParseFrom(bytes);
                    // Every request is logged, including those ignored or refused below.
                    lock (NewOrders) NewOrders.Add(m);
                    // While IgnoreOrders is above zero, each order takes one off it and gets no
                    // reply, no record and no notifications.
                    if (IgnoreOrders > 0) { IgnoreOrders--; break; }
                    var resp = new Rti.ResponseNewOrder { TemplateId = 313 };
                    resp.UserMsg.Add(echo);
                    // A request that doesn't name the account and its firm is refused and counted.
                    if (m.AccountId is not { Length: > 0 } || !m.HasFcmId || !m.HasIbId)
                    {
                        Interlocked.Increment(ref RequestsWithoutAccount);
                        resp.RpCode.Add("8");
                        resp.RpCode.Add("account not specified");
                        await SendAsync(c, resp);
                        break;
                    }
                    // The engine's own risk check rejects sizes past the account's limit
                    if (m.Quantity > 50)
                    {
                        resp.RpCode.Add("3");
                        resp.RpCode.Add("quantity exceeds limit");
                        await SendAsync(c, resp);
                        break;
                    }
                    // Basket ids come from one shared counter, so they are unique across
                    // connections: "1", "2" and so on.
                    var o = new MockOrder
                    {
                        Account = m.AccountId,
                        Basket = Interlocked.Increment(ref nextBasket).ToString(),
                        Tag = m.UserTag,
                        Symbol = m.Symbol,
                        Exchange = m.Exchange,
                        Qty = m.Quantity,
                        PriceType = (int)m.PriceType,
                        Side = (int)m.TransactionType,
                        Price = m.Price,
                        Trigger = m.TriggerPrice
                    };
                    // The order is stored before any reply, so modifies and cancels can find it by
                    // basket id even if the reply is swallowed.
                    orders[o.Basket] = o;
                    resp.RpCode.Add("0");
                    resp.BasketId = o.Basket;
                    // A client that has waited out its reply timeout stops listening for one;
                    // the order's own updates still say what happened to it.
                    if (SwallowReplies > 0) SwallowReplies--;
                    else await SendAsync(c, resp);
                    // The server's receipt of the order, then the market's reply to it.
                    await BroadcastAsync(Notify(o, Rti.RithmicOrderNotification.Types.NotifyType.OrderRcvdFromClnt, "Order received from client"));

                    // Symbols starting with MNQ are refused by the exchange: the order closes,
                    // gets an exchange reject and then a completion with reason "R", and never
                    // opens.
                    if (m.Symbol.StartsWith("MNQ"))
                    {
                        // An exchange reject: no fill, the order completes as rejected.
                        o.Open = false;
                        await BroadcastAsync(Exchange(o, Rti.ExchangeOrderNotification.Types.NotifyType.Reject,
                            n => n.Text = "Instrument not permitted"));
                        var term = Notify(o, Rti.RithmicOrderNotification.Types.NotifyType.Complete, "complete");
                        term.CompletionReason = "R";
                        await BroadcastAsync(term);
                        break;
                    }
                    // Every order that gets here is announced open first; only market orders are
                    // then passed to FillAsync at 20000.
                    await BroadcastAsync(Notify(o, Rti.RithmicOrderNotification.Types.NotifyType.Open, "open"));
                    // The mock fills market orders immediately, at the mock's reference price.
                    if (m.PriceType == Rti.RequestNewOrder.Types.PriceType.Market)
                        await FillAsync(o.Basket, 20000d);
                    break;
                }
                case 314: // RequestModifyOrder
                {
                    var m = Rti.RequestModifyOrder.Parser.ParseFrom(bytes);
                    lock (Modifies) Modifies.Add(m);
                    var resp = new Rti.ResponseModifyOrder { TemplateId = 315, BasketId = m.BasketId };
                    resp.UserMsg.Add(echo);
                    // A missing id is only counted here; the lookup below still decides the
                    // outcome.
                    if (!m.HasAccountId || !m.HasFcmId || !m.HasIbId)
                        Interlocked.Increment(ref RequestsWithoutAccount);
                    // Refused when the basket is unknown, the order is no longer open, or the
                    // account differs from the order's, so a request without an account id matches
                    // only an order whose account is empty.
                    if (!orders.TryGetValue(m.BasketId, out var o) || !o.Open || o.Account != m.AccountId)
                    {
                        resp.RpCode.Add("6");
                        resp.RpCode.Add("order not found");
                        await SendAsync(c, resp);
                    }
                    else
                    {
                        resp.RpCode.Add("0");
                        // The reply goes out before the order changes and before the two
                        // notifications.
                        await SendAsync(c, resp);
                        // Quantity is always replaced; price and trigger change only when the
                        // request carries them.
                        o.Qty = m.Quantity;
                        if (m.HasPrice) o.Price = m.Price;
                        if (m.HasTriggerPrice) o.Trigger = m.TriggerPrice;
                        await BroadcastAsync(Notify(o, Rti.RithmicOrderNotification.Types.NotifyType.ModifyRcvdFromClnt, "Modify received from client"));
                        await BroadcastAsync(Notify(o, Rti.RithmicOrderNotification.Types.NotifyType.Modified, "open"));
                    }
                    break;
                }
                case 316: // RequestCancelOrder
                {
                    var m = Rti.RequestCancelOrder.Parser.ParseFrom(bytes);
                    lock (Cancels) Cancels.Add(m);
                    var resp = new Rti.ResponseCancelOrder { TemplateId = 317, BasketId = m.BasketId };
                    resp.UserMsg.Add(echo);
                    if (!m.HasAccountId || !m.HasFcmId || !m.HasIbId)
                        Interlocked.Increment(ref RequestsWithoutAccount);
                    // The same three conditions as a modify decide "order not found".
                    if (!orders.TryGetValue(m.BasketId, out var o) || !o.Open || o.Account != m.AccountId)
                    {
                        resp.RpCode.Add("6");
                        resp.RpCode.Add("order not found");
                        await SendAsync(c, resp);
                        break;
                    }
                    // Closed before the answer and the notifications, so a second cancel arriving
                    // meanwhile, on this connection or another, gets "order not found".
                    o.Open = false;
                    resp.RpCode.Add("0");
                    await SendAsync(c, resp);
                    await BroadcastAsync(Notify(o, Rti.RithmicOrderNotification.Types.NotifyType.CancelRcvdFromClnt, "Cancel received from client"));
                    // Sequence after the reply: cancel received, exchange cancel, then completion
                    // with reason "C".
                    await BroadcastAsync(Exchange(o, Rti.ExchangeOrderNotification.Types.NotifyType.Cancel));
                    var term = Notify(o, Rti.RithmicOrderNotification.Types.NotifyType.Complete, "complete");
                    term.CompletionReason = "C";
                    await BroadcastAsync(term);
                    break;
                }
            }
        }

        /// <summary>An account named with its firm at the request is trusted; otherwise
        /// the request is counted, and a nameless one stands for every account.</summary>
        private string AccountOf(string account, bool firmNamed)
        {
            if (account.Length > 0 && firmNamed) return account;
            Interlocked.Increment(ref RequestsWithoutAccount);
            return account.Length > 0 ? account : "*";
        }

        /// <summary>
        /// Key must hold a '|'; with none, IndexOf gives -1 and the range throws.
        /// </summary>
        private static (string Account, string Symbol) Split(string key)
        {
            var i = key.IndexOf('|');
            return (key[..i], key[(i + 1)..]);
        }

        /// <summary>
        /// Inverse of Split for accounts and symbols without '|'.
        /// </summary>
        private static string Key(string account, string symbol) => $"{account}|{symbol}";

        /// <summary>
        /// Builds one position row. Exchange is always given as "CME" by the callers here.
        /// </summary>
        private Rti.InstrumentPnLPositionUpdate Row(string account, string symbol, string exchange,
            int net, bool snapshot)
        {
            var r = new Rti.InstrumentPnLPositionUpdate
            {
                TemplateId = 450,
                Symbol = symbol,
                Exchange = exchange,
                NetQuantity = net
            };
            // IsSnapshot is set only on snapshot rows and left unset on live ones.
            if (snapshot) r.IsSnapshot = true;
            // Snapshot and live rows each have their own switch for leaving the account id out.
            if (snapshot ? !SnapshotRowsWithoutAccount : !LiveRowsWithoutAccount) r.AccountId = account;
            return r;
        }

        /// <summary>
        /// The optional callback runs after the common fields are set, so it can add fill or text
        /// fields or override them.
        /// </summary>
        private Rti.ExchangeOrderNotification Exchange(MockOrder o, Rti.ExchangeOrderNotification.Types.NotifyType type,
            Action<Rti.ExchangeOrderNotification>? more = null)
        {
            var n = new Rti.ExchangeOrderNotification
            {
                TemplateId = 352,
                NotifyType = type,
                BasketId = o.Basket,
                Symbol = o.Symbol,
                Exchange = o.Exchange,
                UserTag = o.Tag
            };
            // With OrderNewsWithoutAccount the id is left off, so clients must tie the news to an
            // order through its basket id.
            if (!OrderNewsWithoutAccount) n.AccountId = o.Account;
            more?.Invoke(n);
            return n;
        }

        /// <summary>
        /// Unfilled size is Qty - Filled: Qty 3 with 1 filled reports 2.
        /// </summary>
        private Rti.RithmicOrderNotification Notify(MockOrder o, Rti.RithmicOrderNotification.Types.NotifyType type,
            string status, bool snapshot = false)
        {
            var n = new Rti.RithmicOrderNotification
            {
                TemplateId = 351,
                NotifyType = type,
                Status = status,
                BasketId = o.Basket,
                UserTag = o.Tag,
                Symbol = o.Symbol,
                Exchange = o.Exchange,
                Quantity = o.Qty,
                TransactionType = (Rti.RithmicOrderNotification.Types.TransactionType)o.Side,
                PriceType = (Rti.RithmicOrderNotification.Types.PriceType)o.PriceType,
                TotalFillSize = o.Filled,
                TotalUnfilledSize = o.Qty - o.Filled
            };
            // Price types 1 and 3 carry a price and types 3 and 4 a trigger price, so type 3
            // carries both.
            if (o.PriceType is 1 or 3) n.Price = o.Price;
            if (o.PriceType is 3 or 4) n.TriggerPrice = o.Trigger;
            if (snapshot) n.IsSnapshot = true;
            if (!OrderNewsWithoutAccount) n.AccountId = o.Account;
            return n;
        }

        /// <summary>Sends to every connection subscribed - to the update's account, or to
        /// all of them.</summary>
        private async Task BroadcastAsync(IMessage m, string account)
        {
            bool pnl = m is Rti.InstrumentPnLPositionUpdate or Rti.AccountPnLPositionUpdate;
            foreach (var c in conns.Keys)
                if (pnl ? c.Pnl && (c.PnlAccounts.ContainsKey(account) || c.PnlAccounts.ContainsKey("*"))
                        : c.OrderUpdates && (c.OrderAccounts.ContainsKey(account) || c.OrderAccounts.ContainsKey("*")))
                    await SendAsync(c, m);
        }

        /// <summary>
        /// Routes by the stored order's account, so news still reaches the right subscribers when
        /// OrderNewsWithoutAccount has left AccountId off the message.
        /// </summary>
        private Task BroadcastAsync(Rti.RithmicOrderNotification n) =>
            BroadcastAsync(n, orders.TryGetValue(n.BasketId, out var o) ? o.Account : n.AccountId);

        /// <summary>
        /// Same routing as for order notifications, through the order's basket id.
        /// </summary>
        private Task BroadcastAsync(Rti.ExchangeOrderNotification n) =>
            BroadcastAsync(n, orders.TryGetValue(n.BasketId, out var o) ? o.Account : n.AccountId);

        /// <summary>Account balance updates - the balance and cash fields.</summary>
        public Task PublishAccountValuesAsync(string account, double balance, double cash) =>
            BroadcastAsync(new Rti.AccountPnLPositionUpdate
            {
                TemplateId = 451,
                AccountId = account,
                AccountBalance = balance.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CashOnHand = cash.ToString(System.Globalization.CultureInfo.InvariantCulture),
                OpenPositionPnl = "0"
            }, account);

        /// <summary>
        /// Only day-closed and open-position PnL are set; balance and cash are left off this
        /// update.
        /// </summary>
        public Task PublishPnlAsync(string account, double dayClosed, double open) =>
            BroadcastAsync(new Rti.AccountPnLPositionUpdate
            {
                TemplateId = 451,
                AccountId = account,
                DayClosedPnl = dayClosed.ToString(System.Globalization.CultureInfo.InvariantCulture),
                OpenPositionPnl = open.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }, account);

        /// <summary>Publish the account's liquidation cutoff, bearing the account it is
        /// the level of.</summary>
        public Task PublishLiquidationLevelAsync(string account, double level) =>
            BroadcastAsync(new Rti.AccountPnLPositionUpdate
            {
                TemplateId = 451,
                AccountId = account,
                MinAccountBalance = level.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }, account);

        /// <summary>Inject a fill for an order the running machine did not send - a manual trade,
        /// a stop out. The user's order-plant connections get an exchange notification they
        /// were not told about; the order is recorded, already filled and no longer open.</summary>
        public async Task InjectForeignFillAsync(string user, string account, string symbol, string tag)
        {
            // Always one contract on side 1 at market, already filled and closed, so a later
            // modify or cancel of it gets "order not found".
            var o = new MockOrder
            {
                Account = account,
                Basket = Interlocked.Increment(ref nextBasket).ToString(),
                Tag = tag,
                Symbol = symbol,
                Exchange = "CME",
                Qty = 1,
                Side = 1,
                PriceType = (int)Rti.RequestNewOrder.Types.PriceType.Market,
                Filled = 1,
                Open = false
            };
            orders[o.Basket] = o;
            // The fill's size and totals say one of one filled at 20000, and none left.
            var fill = Exchange(o, Rti.ExchangeOrderNotification.Types.NotifyType.Fill, n =>
            {
                n.FillSize = 1;
                n.FillPrice = 20000;
                n.TotalFillSize = 1;
                n.TotalUnfilledSize = 0;
            });
            foreach (var c in conns.Keys.Where(c => c.User == user && c.Infra == 2))
                await SendAsync(c, fill);
        }
    }
}
