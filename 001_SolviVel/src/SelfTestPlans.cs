using System.Diagnostics;
using SolviVel.Brokers;

namespace SolviVel;

/// <summary>
/// --selftest for the copy tabs (bridge.json "copy"): every sizing method runs on the Sim
/// simulation against the real roster, engine and parity, over the wire protocol only.
/// Instruments: on NQ the started leader is not copied, the tab's own leader is; every other
/// instrument keeps copying the started leader by multiplier.
/// exact: every follower holds the leader's quantity. ratio: each one holds the leader's lots
/// times its ratio; pct: from flat by ratio, then moves by the leader's percentage. pooled: the
/// leader's lots split between the followers. prealloc: each follower its own quantity, whatever
/// the leader adds; netliq: sized by account value against the leader's (no value, nothing
/// starts); cash: same against the available cash. netliq is capped at x100 of the leader, and
/// the cap is logged. A mid-trade method or size change of a tab is refused; turning a follower
/// off in the tab closes what the bridge copied there. A leader may not be a follower's account.
/// The simulation keeps one symbol per instrument root (NQ -> NQZ6, GC -> GCZ6).
/// </summary>
public static class SelfTestPlans
{
    /// <summary>
    /// Polls every 10 ms until the condition holds or the timeout passes. A throw counts as false,
    /// because conditions such as config.Copy.First(...) throw until the tab exists. One last try
    /// after the deadline still counts a condition that turned true at the very end.
    /// </summary>
    private static async Task<bool> Until(Func<bool> condition, int timeoutMs = 3000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try { if (condition()) return true; }
            catch { }
            await Task.Delay(10);
        }
        try { return condition(); }
        catch { return false; }
    }

    public static async Task RunAsync(Action<string, bool> check)
    {
        // A fresh temp folder per run, so runs never share one bridge.json.
        var dir = Path.Combine(Path.GetTempPath(), "QuataroPlanTest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "bridge.json");
        // Grace and settle of 0 keep parity from waiting. NT-F is disabled, so only the three sim
        // followers start; its account is needed later as a leader that must be refused.
        File.WriteAllText(path, """
        {
          "pipeName": "unused",
          "parityGraceSeconds": 0,
          "paritySettleSeconds": 0,
          "followers": [
            { "name": "S-A", "broker": "sim", "multiplier": 1.0 },
            { "name": "S-B", "broker": "sim", "multiplier": 2.0 },
            { "name": "S-C", "broker": "sim", "multiplier": 1.0 },
            { "name": "NT-F", "broker": "ninjatrader", "account": "Sim102", "enabled": false }
          ]
        }
        """);
        var cts = new CancellationTokenSource();
        try
        {
            var config = BridgeConfig.Load(path);
            var wire = new BridgeWire();
            var roster = new FollowerRoster(config, path, new RequestMeter(0, null), wire, cts.Token);
            var engine = new CopyEngine(config, () => roster.Followers, wire) { Roster = roster };
            roster.Started += engine.OnFollowerStarted;
            var run = engine.RunAsync(cts.Token);
            var tick = engine.RunParityAsync(cts.Token);
            try
            {
            // Open: start the followers, then the leader's hello and an empty snapshot.
            roster.StartEnabled();
            engine.Post(new LeaderMessage { Type = "hello", Session = "plantest00000000", Leader = "Sim101", Armed = true });
            engine.Post(new LeaderMessage { Type = "snap_end" });
            // Waits until all three sim followers have reconciled after the empty snapshot.
            await Until(() => roster.Followers.Count == 3
                && roster.Followers.All(f => f.ReconciledGeneration >= 1), 5000);

            // A missing follower or symbol reads as 0, so flat and never-traded look the same.
            int Pos(string name, string symbol = "NQZ6")
                => roster.Followers.FirstOrDefault(f => f.Name == name) is { } f
                    && f.Broker.Positions().TryGetValue(symbol, out var q) ? q : 0;
            bool LinedUp(int a, int b, int c, string symbol = "NQZ6")
                => Pos("S-A", symbol) == a
                && Pos("S-B", symbol) == b
                && Pos("S-C", symbol) == c;
            // The sign gives the side and the magnitude the quantity; 0 posts Flat.
            void Post(string account, int signed, string root = "NQ", string type = "position") => engine.Post(new LeaderMessage
            {
                Type = type, Ts = DateTime.UtcNow.ToString("o"), Account = account,
                Instrument = $"{root} 12-26", Root = root, Expiry = "2026-12",
                MarketPosition = signed > 0 ? "Long" : signed < 0 ? "Short" : "Flat", Qty = Math.Abs(signed)
            });

            bool HasPlan(string root, string method)
                => config.Copy.Any(p => p.Root == root && p.Method == method);
            // Each follower entry is name|on|factor, where on is 1 or 0, separated by ';'.
            void PostTab(string root, string leader, string method, string followers) => engine.Post(new LeaderMessage
            {
                Type = "cfg_plan", Root = root, Leader = leader, Method = method, Followers = followers
            });
            PostTab("NQ", "Sim2", "exact", "S-A|1|1;S-B|1|1;S-C|1|1");
            check("an instrument tab (NQ led by Sim2, exact quantity) is saved to bridge.json",
                await Until(() => HasPlan("NQ", "exact") && File.ReadAllText(path).Contains("\"Sim2\"")));
            // A saved tab triggers another reconcile; posting before it could be sized by the old
            // plan.
            await Until(() => roster.Followers.All(f => f.ReconciledGeneration >= 2));
            Post("Sim101", 1);
            // A fixed wait rather than Until. The expected result is that nothing changes, and
            // Until would pass at once on the flat start.
            await Task.Delay(300);
            check("on NQ the started leader (Sim101) is not copied any more: NQ follows Sim2",
                LinedUp(0, 0, 0, "NQZ6"));
            Post("Sim2", 2);
            check("Sim2 long 2 NQ: exact quantity, every follower long 2 (the x2 follower too)",
                await Until(() => LinedUp(2, 2, 2)));
            Post("Sim101", 1, "GC");
            check("...while other instruments still copy the started leader by multiplier (GC: +1, +2, +1)",
                await Until(() => LinedUp(1, 2, 1, "GCZ6")));
            Post("Sim101", 0, "GC"); Post("Sim2", 0);
            await Until(() => LinedUp(0, 0, 0, "NQZ6") && LinedUp(0, 0, 0, "GCZ6"));

            // Clears the NQ long 1 that Sim101 posted earlier while NQ followed Sim2.
            Post("Sim101", 0, "NQ");
            PostTab("NQ", "Sim2", "ratio", "S-A|1|3;S-B|1|0.5;S-C|1|1");
            await Until(() => HasPlan("NQ", "ratio"));
            Post("Sim2", 2);
            // 2 x 3 = 6, 2 x 0.5 = 1, 2 x 1 = 2.
            check("Ratio: each follower holds the leader x its ratio for this tab (x3, x0.5, x1 of 2 = 6, 1, 2)",
                await Until(() => LinedUp(6, 1, 2)));
            Post("Sim2", 0);
            await Until(() => LinedUp(0, 0, 0));

            PostTab("NQ", "Sim2", "pooled", "S-A|1|1;S-B|1|1;S-C|1|1");
            await Until(() => HasPlan("NQ", "pooled"));
            Post("Sim2", 5);
            // 5 over 3 followers is 1 each plus a remainder of 2, which goes to the first two.
            check("Pooled: the leader's 5 split between the 3 followers (2, 2, 1)",
                await Until(() => LinedUp(2, 2, 1)));
            Post("Sim2", 2);
            check("...and the reduction too (2 split: 1, 1, 0)",
                await Until(() => LinedUp(1, 1, 0)));
            Post("Sim2", 0);
            await Until(() => LinedUp(0, 0, 0));

            // Pooled, leader long 3 (1, 1, 1), then S-B turned off mid-trade.
            async Task TurnOffMidTrade()
            {
                PostTab("NQ", "Sim2", "pooled", "S-A|1|1;S-B|1|1;S-C|1|1");
                // Makes sure S-B is on again before the leader opens. This matters on the second
                // call, after the first one turned S-B off.
                await Until(() => config.Copy.First(p => p.Root == "NQ").Find("S-B").On);
                Post("Sim2", 3);
                await Until(() => LinedUp(1, 1, 1));
                // Snapshot of the highest reconcile generation. Waiting until every follower has
                // reconciled past it makes sure the switch-off took effect before the leader moves
                // again.
                var generation = roster.Followers.Max(f => f.ReconciledGeneration);
                PostTab("NQ", "Sim2", "pooled", "S-A|1|1;S-B|0|1;S-C|1|1");
                await Until(() => !config.Copy.First(p => p.Root == "NQ").Find("S-B").On
                    && roster.Followers.All(f => f.ReconciledGeneration > generation));
            }
            await TurnOffMidTrade();
            Post("Sim2", -3);
            // With S-B off, the 3 short is split between S-A and S-C only (-2, -1), and S-B leaves
            // its old long rather than flipping.
            check("Pooled: a follower turned off mid-trade does not keep its old side when the leader " +
                  "reverses: it goes flat (-2, 0, -1)",
                await Until(() => LinedUp(-2, 0, -1), 3000));
            Post("Sim2", 0);
            await Until(() => LinedUp(0, 0, 0));
            await TurnOffMidTrade();
            engine.PostLinkDown("");
            engine.Post(new LeaderMessage { Type = "hello", Session = "plantest00000000", Leader = "Sim101", Armed = true });
            // After the link drops, the leader re-announces itself and reports short 3 only as a
            // snapshot position. The followers, at 1, 0, 1, must go flat rather than reverse,
            // because the line-up opens nothing.
            Post("Sim2", -3, "NQ", "snap_position");
            engine.Post(new LeaderMessage { Type = "snap_end" });
            check("...and the same in the line-up after a reconnect: it goes flat (the line-up " +
                  "opens nothing: 0, 0, 0)",
                await Until(() => LinedUp(0, 0, 0)));
            Post("Sim2", 0);
            await Until(() => roster.Followers.All(f => f.InStep("NQZ6")));
            // A standalone planner with the wildcard root and netliq. Only the leader L1 gets
            // values, so the follower's value stays unknown.
            var planner = new CopyPlanner(() => new List<CopyPlanConfig> { new CopyPlanConfig { Root = "*", Method = "netliq" } });
            var follower = new Follower(new FollowerConfig { Name = "S-K", Broker = "sim", Multiplier = 1 }, new SolviVel.Brokers.SimBrokerSession("S-K"), null);
            planner.SetValues("L1", 1e5, 1e5);
            var target = planner.Targets("NQ", 2, -2, new[] { follower }, "L1")[follower];
            check("...and for Net Liquidation with an unknown value: a follower still long when the " +
                  "leader reverses goes flat; on the leader's side it keeps what it has",
                target.Resolve(1) == 0 && target.Resolve(-1) == -1 && target.Resolve(0) == 0);

            // Trade-opening sizing, per tab: prealloc and the two by-value methods.
            PostTab("NQ", "Sim2", "prealloc", "S-A|1|2;S-B|1|1;S-C|1|3");
            await Until(() => HasPlan("NQ", "prealloc"));
            Post("Sim2", 1);
            check("Pre Allocation: each follower its own quantity, whatever the leader's size (2, 1, 3)",
                await Until(() => LinedUp(2, 1, 3)));
            Post("Sim2", 3);
            // A fixed wait, because the expectation is that sizes stay put.
            await Task.Delay(300);
            check("...the leader adding does not add to them", LinedUp(2, 1, 3));
            Post("Sim2", 1);
            // Cutting from 3 to 1 scales each preallocated size by one third: 2 -> 0.67 -> 1, 1 ->
            // 0.33 -> 0, 3 -> 1.
            check("...the leader cutting to a third cuts them to a third, rounded (1, 0, 1)",
                await Until(() => LinedUp(1, 0, 1)));
            Post("Sim2", 0);
            await Until(() => LinedUp(0, 0, 0));

            PostTab("NQ", "Sim2", "netliq", "S-A|1|1;S-B|1|1;S-C|1|1");
            await Until(() => HasPlan("NQ", "netliq"));
            engine.Post(new LeaderMessage { Type = "acct", Account = "Sim2", NetLiq = 100000, Cash = 100000 });
            engine.Post(new LeaderMessage { Type = "acct", Account = "S-A", NetLiq = 50000, Cash = 25000 });
            engine.Post(new LeaderMessage { Type = "acct", Account = "S-B", NetLiq = 200000, Cash = 200000 });
            Post("Sim2", 2);
            // Against the leader's 100000: S-A is 50000, so 0.5 x 2 = 1; S-B is 200000, so 2 x 2 =
            // 4. S-C sent no value and gets nothing.
            check("Net Liquidation: sized by account value against the leader's (50k: 1, 200k: 4); unknown value copies nothing (0)",
                await Until(() => LinedUp(1, 4, 0)));
            engine.Post(new LeaderMessage { Type = "acct", Account = "S-A", NetLiq = 400000, Cash = 25000 });
            Post("Sim2", 3);
            // The ratios from the trade's start stay fixed. S-A is 0.5 x 3 = 1.5, rounded to 2,
            // not its new x4, and S-B is 2 x 3 = 6.
            check("...the split is the one of the trade's start, even if values move (1.5 -> 2, 6)",
                await Until(() => LinedUp(2, 6, 0)));
            Post("Sim2", 0);
            await Until(() => LinedUp(0, 0, 0));
            // the x100 cap: a follower is never sized bigger than x100 of the leader, and the log says so
            var capped = new System.Collections.Concurrent.ConcurrentQueue<string>();
            var tapBefore = Log.Tap;
            // Chains the previous tap so its listener still gets every line. The previous tap is
            // put back before the check.
            Log.Tap = line => { tapBefore?.Invoke(line); if (line.Contains("capped")) capped.Enqueue(line); };
            // Leader value 400: S-A at 60000 is x150 and S-B, still at 200000, is x500. Both are
            // held to x100, so 1 contract becomes 100 each. S-C has no value and stays 0.
            engine.Post(new LeaderMessage { Type = "acct", Account = "Sim2", NetLiq = 400, Cash = 100000 });
            engine.Post(new LeaderMessage { Type = "acct", Account = "S-A", NetLiq = 60000, Cash = 25000 });
            Post("Sim2", 1);
            var cappedAt100 = await Until(() => LinedUp(100, 100, 0));
            // Lets the cap log lines arrive before the tap is removed.
            await Task.Delay(200);
            Log.Tap = tapBefore;
            check("Net Liquidation never sizes a follower above x100 of the leader (x150 and x500 " +
                  "capped: 1 contract -> 100, 100), and the log says so",
                cappedAt100 && LinedUp(100, 100, 0) && capped.Any(l => l.Contains("S-A"))
                    && capped.Any(l => l.Contains("S-B")));
            Post("Sim2", 0);
            await Until(() => LinedUp(0, 0, 0));
            engine.Post(new LeaderMessage { Type = "acct", Account = "Sim2", NetLiq = 100000, Cash = 100000 });
            PostTab("NQ", "Sim2", "cash", "S-A|1|1;S-B|1|1;S-C|1|1");
            await Until(() => HasPlan("NQ", "cash"));
            Post("Sim2", 4);
            // Cash against the leader's 100000 cash: S-A 25000 gives 0.25 x 4 = 1, S-B 200000
            // gives 2 x 4 = 8.
            check("Available Cash: sized by cash against the leader's (25k: 1, 200k: 8)",
                await Until(() => LinedUp(1, 8, 0)));
            Post("Sim2", 0);
            await Until(() => LinedUp(0, 0, 0));

            PostTab("NQ", "Sim2", "pct", "S-A|1|1;S-B|1|2;S-C|1|1");
            await Until(() => HasPlan("NQ", "pct"));
            Post("Sim2", 2);
            check("Pct Change: from flat by ratio (2, 4, 2)",
                await Until(() => LinedUp(2, 4, 2)));
            Post("Sim2", 3);
            // 2 -> 3 is +50%, applied to each follower's own size: 2 -> 3, 4 -> 6, 2 -> 3. Going 3
            // -> 1 is -67%: 3 -> 1, 6 -> 2, 3 -> 1.
            check("...then each follower moves by the leader's percentage (+50%: 3, 6, 3)",
                await Until(() => LinedUp(3, 6, 3)));
            Post("Sim2", 1);
            check("...down too (-67%: 1, 2, 1)",
                await Until(() => LinedUp(1, 2, 1)));
            Post("Sim2", 0);
            await Until(() => LinedUp(0, 0, 0));

            // Per-instrument on/off in the tab: exact is updated on NQ only (S-C off there); a
            // follower that is off there copies nothing new on NQ.
            PostTab("NQ", "Sim2", "exact", "S-A|1|1;S-B|1|1;S-C|0|1");
            await Until(() => HasPlan("NQ", "exact") && !config.Copy.First(p => p.Root == "NQ")
                .Find("S-C").On);
            Post("Sim2", 1);
            check("a follower that is off for an instrument copies nothing new there",
                await Until(() => LinedUp(1, 1, 0)));
            // And turning it on is allowed while the others hold a position, and it does not join the
            // trade halfway: it stays flat while the others add.
            PostTab("NQ", "Sim2", "exact", "S-A|1|1;S-B|1|1;S-C|1|1");
            check("turning it on is allowed while the others hold a position (it changes no sizes)",
                await Until(() => config.Copy.First(p => p.Root == "NQ").Find("S-C").On));
            Post("Sim2", 2);
            await Task.Delay(400);
            check("...and it does not join the trade halfway (the others add, it stays flat)",
                LinedUp(2, 2, 0));
            // A mid-trade method change of the instrument's tab is refused: NQ is exact here with
            // positions open on it.
            PostTab("NQ", "Sim2", "pooled", "S-A|1|1;S-B|1|1;S-C|1|1");
            // A refusal leaves nothing to wait for, so a fixed delay gives the engine time to act
            // before checking.
            await Task.Delay(400);
            check("changing the tab's method while its followers hold a position is refused " +
                  "(sizes would change mid-trade)",
                HasPlan("NQ", "exact") && !HasPlan("NQ", "pooled"));
            var settled = roster.Followers.Max(f => f.ReconciledGeneration);
            PostTab("NQ", "Sim2", "exact", "S-A|0|1;S-B|1|1;S-C|1|1");
            // Same generation wait as in the mid-trade switch-off, so the close is seen before the
            // leader moves.
            await Until(() => !config.Copy.First(p => p.Root == "NQ").Find("S-A").On
                && roster.Followers.All(f => f.ReconciledGeneration > settled));
            check("a follower turned off closes what the bridge copied there at once, before the " +
                  "leader moves (0, 2, 0)",
                await Until(() => LinedUp(0, 2, 0)));
            Post("Sim2", 0);
            check("...and the others follow the leader out", await Until(() => LinedUp(0, 0, 0)));
            // Mid-trade it may be done as well: a tab on an instrument that has no tab yet, with the
            // same leader, method and multiplier as All instruments.
            Post("Sim101", 1, "GC");
            await Until(() => LinedUp(1, 2, 1, "GCZ6"));
            // An empty leader and factors 1, 2, 1 equal the started leader and the configured
            // multipliers. That is what makes this tab acceptable mid-trade.
            PostTab("GC", "", "ratio", "S-A|1|1;S-B|1|2;S-C|1|1");
            check("mid-trade, an instrument may get its own tab that sizes as All instruments does " +
                  "(same leader, method, multipliers)",
                (await Until(() => HasPlan("GC", "ratio"))));
            PostTab("GC", "", "ratio", "S-A|1|3;S-B|1|2;S-C|1|1");
            await Task.Delay(400);
            check("...but changing a size in it mid-trade is refused",
                config.Copy.First(p => p.Root == "GC").Find("S-A").Factor == 1);
            PostTab("GC", "", "ratio", "S-A|0|1;S-B|1|2;S-C|1|1");
            check("...while turning a follower off in it is allowed",
                await Until(() => !config.Copy.First(p => p.Root == "GC").Find("S-A").On));
            Post("Sim101", 0, "GC");
            await Until(() => LinedUp(0, 0, 0, "GCZ6"));
            // Parity knows the instrument tab: a follower off for an instrument that holds there
            // what the bridge does not count as copy is still flagged.
            var sOff = roster.Followers.First(x => x.Name == "S-A");
            ((SolviVel.Brokers.SimBrokerSession)sOff.Broker).SetPosition("GCZ6", 1);
            engine.CheckParity();
            engine.CheckParity();
            // Holding 0 means the bridge counts none of the +1 as its own copy, yet parity still
            // reports it.
            check("a follower of one account, off for an instrument, holding there what the bridge " +
                  "does not count, is still flagged MISMATCH (rule 4)",
                sOff.Holding("GCZ6") == 0 && sOff.ParityWarning.Contains("GCZ6: expected 0, has +1"));
            ((SolviVel.Brokers.SimBrokerSession)sOff.Broker).SetPosition("GCZ6", 0);
            engine.CheckParity();
            // The leader account and a follower account overlap: refused.
            engine.Post(new LeaderMessage { Type = "cfg_plan_remove", Root = "GC" });
            await Until(() => !config.Copy.Any(p => p.Root == "GC"));
            // Sim102 is the account of NT-F. NT-F is disabled but still a follower, so this leader
            // must be refused.
            PostTab("GC", "Sim102", "exact", "S-A|1|1");
            await Task.Delay(400);
            check("a leader that is a follower's account is refused (a leader is never a follower)",
                !config.Copy.Any(p => p.Root == "GC"));
            // Remove the instrument's tab: the started leader is back, copying by multiplier.
            var lined = roster.Followers.Max(f => f.ReconciledGeneration);
            engine.Post(new LeaderMessage { Type = "cfg_plan_remove", Root = "NQ" });
            check("removing the NQ tab sends NQ back to the started leader",
                await Until(() => !config.Copy.Any(p => p.Root == "NQ")));
            // The removal must be reconciled before Sim101 posts again, or NQ could still be sized
            // by the tab.
            await Until(() => roster.Followers.All(f => f.ReconciledGeneration > lined));
            Post("Sim101", 1);
            check("...which is copied by multiplier again (+1, +2, +1)",
                await Until(() => LinedUp(1, 2, 1)));
            Post("Sim101", 0);
            await Until(() => LinedUp(0, 0, 0));
            // Reloads from disk. NT-F is still there, so the count is 4.
            check("bridge.json with copy tabs loads again",
                BridgeConfig.Load(path).Followers.Count == 4);
            }
            catch (Exception ex) { check($"copy tab self-test crashed: {ex.Message}", false); }
            // Stops the engine loops first, waits at most 2 s for them while ignoring their
            // cancellation, then stops the followers. Deleting the folder is best-effort.
            cts.Cancel();
            try { await Task.WhenAll(run, tick).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
            await roster.StopAllAsync();
            try { Directory.Delete(dir, true); } catch { }
        }
        finally { cts.Dispose(); }
    }
}
