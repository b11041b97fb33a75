using System.Globalization;
using System.Text.Json.Serialization;

namespace SolviVel;

/// <summary>One follower's line in a copy plan: who it is, whether it is on, and the number the plan's method takes.</summary>
public sealed class PlanFollowerConfig
{
    /// <summary>The follower's name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Whether this follower takes part in the plan. Listing one with this off keeps it out explicitly.</summary>
    public bool On { get; set; } = true;

    /// <summary>A multiplier on the follower alone: Ratio and Pct Change scale the copy, Pre Allocation is the most contracts
    /// the follower will hold. Zero or below falls back to the follower's own multiplier.</summary>
    public double Factor { get; set; } = 1;
}

/// <summary>One rule for how a trade on one root is sized, from the plans table.</summary>
/// <param name="Root">The root the rule counts on - "NQ" for every NQ contract - or "*" for the rule every other root
/// falls to.</param>
/// <param name="Leader">The account whose position on that root is followed, or empty when the rule holds no opinion.</param>
/// <param name="Method">How a follower is sized - one of <see cref="CopyPlanConfig.Methods"/>.</param>
/// <param name="Followers">Who runs the rule and at what number.</param>
public sealed class CopyPlanConfig
{
    /// <summary>The root every contract falls to when no rule names it.</summary>
    public const string All = "*";
    public string Root { get; set; } = All;
    public string Leader { get; set; } = "";
    public string Method { get; set; } = "ratio";
    public List<PlanFollowerConfig> Followers { get; set; } = new();

    /// <summary>The line this follower has in the rule, or null when the rule lists nobody of that name.</summary>
    public PlanFollowerConfig? Find(string follower)
        => Followers.FirstOrDefault(f => string.Equals(f.Name, follower, StringComparison.OrdinalIgnoreCase));

    /// <summary>Why this rule cannot be saved as it stands, or an empty string when it can.</summary>
    public string Check()
    {
        // A rule root is a contract root: one to eight letters and digits.
        if (Root != All)
            if (Root.Length is > 8 or 0 || !Root.All(char.IsLetterOrDigit))
                return "the instrument must be a contract root such as NQ or MGC";
        if (!Methods.Contains(Method)) return "the method must be one of " + string.Join(", ", Methods);
        foreach (var f in Followers)
        {
            if (f.Name.Length == 0) return "a follower in the plan has no name";
            // Ratio and Pct Change take any figure above zero up to the cap; Pre Allocation takes a whole number from 1 to the cap.
            if (Method is "ratio" or "pct")
            {
                if (f.Factor <= 0 || f.Factor > CopyPlanner.MaxFactor) return f.Name + ": the ratio must be above 0 and at most 100";
            }
            if (Method == "prealloc")
            {
                // A fraction such as 2.5 is refused, since sizing rounds the factor to a whole
                // number.
                if (f.Factor < 1 || f.Factor > CopyPlanner.MaxFactor || f.Factor != Math.Floor(f.Factor)) return f.Name + ": the pre-allocated quantity must be a whole number from 1 to 100";
            }
        }
        return "";
    }

    public static readonly string[] Methods = ["exact", "ratio", "pooled", "prealloc", "netliq", "cash", "pct"];

    /// <summary>The list carried in a string. Followers are ';'-separated, and each is name|on|factor.</summary>
    public string EncodeFollowers() => string.Join(';', Followers.Select(f =>
        string.Join('|', f.Name, f.On ? "1" : "0", f.Factor.ToString("R", CultureInfo.InvariantCulture))));

    public static List<PlanFollowerConfig> DecodeFollowers(string text)
    {
        var list = new List<PlanFollowerConfig>();
        foreach (var entry in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split('|');
            // Entries with fewer than three fields or a blank name are dropped. Fields past the
            // third are ignored.
            if (parts.Length < 3 || parts[0].Trim().Length == 0) continue;
            // A factor that does not parse decodes as 0, which sizing reads as falling back to the
            // follower's multiplier.
            double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var f);
            list.Add(new PlanFollowerConfig { Name = parts[0].Trim(), On = parts[1] == "1", Factor = f });
        }
        return list;
    }
}

/// <summary>A follower's target position. <see cref="FromNow"/> and <see cref="Scale"/> scale what the follower already
/// holds by the leader's step; <see cref="KeepNow"/> keeps what it holds, unless that is against the leader's side.</summary>
public readonly record struct CopyTarget(int Fixed, double Scale = 0, bool FromNow = false, int Guard = 0, bool KeepNow = false, int LeaderSign = 0)
{
    public static CopyTarget Of(int target) => new(target);

    /// <summary>The follower's target, where <paramref name="now"/> is the contracts it already holds. A guard below zero
    /// never grows a same-side holding, one above zero never shrinks it.</summary>
    public int Resolve(int now)
    {
        // What is held is kept, unless it sits on the other side from the leader.
        if (KeepNow)
        {
            // A holding against the leader's side is flattened; a flat holding or an unknown
            // leader side keeps what is there.
            if (now != 0 && LeaderSign != 0 && Math.Sign(now) != LeaderSign) return 0;
            return now;
        }
        // Scaling from what is held applies only when the holding is already on the target's side.
        // For example, holding 4 with a Scale of 1.5 gives 6. Otherwise, including when flat, the
        // fixed target is used.
        var rolled = FromNow && now != 0 && Math.Sign(now) == Math.Sign(Fixed)
            ? Math.Sign(now) * (int)Math.Round(Math.Abs(now) * Scale, MidpointRounding.AwayFromZero) : Fixed;
        // The clamp only acts on a same-side holding, so an opening or a reversal always reaches
        // the fixed target.
        if (now != 0 && Math.Sign(rolled) == Math.Sign(now))
        {
            if (Guard < 0) rolled = Math.Sign(rolled) * Math.Min(Math.Abs(rolled), Math.Abs(now));
            if (Guard > 0) rolled = Math.Sign(rolled) * Math.Max(Math.Abs(rolled), Math.Abs(now));
        }
        return rolled;
    }
}

/// <summary>Decides, per check and per follower, the position the follower ought to hold. The state is the factor given
/// to each follower at the moment a trade on a root begins, so the whole of a trade and all of its scale-ins are sized
/// together, and the account values last reported.</summary>
public sealed class CopyPlanner
{
    /// <summary>The largest factor any method may give a follower.</summary>
    public const double MaxFactor = 100;

    private static readonly CopyPlanConfig Default = new();

    private readonly Func<IReadOnlyList<CopyPlanConfig>> plans;
    /// <summary>
    /// One trade per root, whichever leader account drives it.
    /// </summary>
    private readonly Dictionary<string, Trade> trades = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The Net Liquidation and Available Cash each account reported, by account name - what the netliq and cash
    /// methods divide to size a follower against the leader.</summary>
    private readonly Dictionary<string, (double NetLiq, double Cash)> values = new(StringComparer.OrdinalIgnoreCase);

    public CopyPlanner(Func<IReadOnlyList<CopyPlanConfig>> plans) { this.plans = plans; }

    /// <summary>The rule for this root - the one written on its root, or the one on every root - or the default, a ratio
    /// rule with no opinion about the leader.</summary>
    public CopyPlanConfig Resolve(string root)
    {
        var list = plans();
        // An exact root match wins over "*". Among duplicates, the first in the list wins.
        return list.FirstOrDefault(p => string.Equals(p.Root, root, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(p => p.Root == CopyPlanConfig.All) ?? Default;
    }

    /// <summary>Whose position drives this root - the rule's leader, or the account the position started from when the rule
    /// has no opinion.</summary>
    public string LeaderOf(string root, string startedLeader)
    {
        var named = Resolve(root).Leader;
        return named.Length > 0 ? named : startedLeader;
    }

    /// <summary>Every account a rule names as a leader, and the account a position started from.</summary>
    public HashSet<string> Leaders(string startedLeader)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An empty starting account is left out, so the set may be empty.
        if (startedLeader.Length > 0) names.Add(startedLeader);
        foreach (var p in plans()) if (p.Leader.Length > 0) names.Add(p.Leader);
        return names;
    }

    /// <summary>Whether this follower takes part in the rule for this root. A read-only session never does.</summary>
    public bool IsOn(Follower f, string root)
    {
        if (f.Broker is Brokers.RithmicSession s && s.ReadOnly) return false;
        var plan = Resolve(root);
        // A listed line answers; otherwise the follower is in unless it is defaultOff, under the rule on every root or the
        // default.
        return plan.Find(f.Name)?.On ?? (!f.Config.DefaultOff && (plan.Root == CopyPlanConfig.All || plan == Default));
    }

    /// <summary>Whether the rule for this root lists this follower at all, on or off.</summary>
    public bool Lists(Follower f, string root) => Resolve(root).Find(f.Name) != null;

    /// <summary>Whether this follower may take up a position on this root: not a read-only session, and either not
    /// defaultOff or listed by the rule.</summary>
    public bool MayAdopt(Follower f, string root)
    {
        var session = f.Broker as Brokers.RithmicSession;
        // A listed line counts here whether it is on or off.
        return (session == null || !session.ReadOnly) && (!f.Config.DefaultOff || Lists(f, root));
    }

    /// <summary>Whether a defaultOff follower is named by no rule and holds nothing.</summary>
    public bool NeverTicked(Follower f)
        => f.Config.DefaultOff && !plans().Any(p => p.Find(f.Name) != null) && !f.HoldsAnything;

    /// <summary>Whether any rule selects this follower: on under the rule on every root, or listed on by a rule for some
    /// root. A read-only session is never selected.</summary>
    public bool Selected(Follower f)
    {
        if (f.Broker is Brokers.RithmicSession s && s.ReadOnly) return false;
        if (IsOn(f, CopyPlanConfig.All)) return true;
        return plans().Any(p => p.Root != CopyPlanConfig.All && (p.Find(f.Name)?.On ?? false));
    }

    /// <summary>Of these symbols' roots, the ones this follower is off for.</summary>
    public IReadOnlySet<string> OffRoots(Follower f, IEnumerable<string> symbols)
    {
        var off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var symbol in symbols)
        {
            // The root is the symbol with its last two characters cut off; a symbol too short for that reads whole.
            var root = symbol.Length <= 2 ? symbol : symbol[..^2];
            if (!IsOn(f, root)) off.Add(root);
        }
        return off;
    }

    /// <summary>The factor the rule gives this follower, or the follower's own multiplier where the rule gives none above
    /// zero.</summary>
    private double RatioOf(Follower f, CopyPlanConfig plan)
    {
        var line = plan.Find(f.Name);
        // The negated comparison also sends NaN to the follower's own multiplier, not only zero or
        // below.
        if (line == null || !(line.Factor > 0)) return f.Config.Multiplier;
        return line.Factor;
    }

    /// <summary>Holds what an account reported for its Net Liquidation and Available Cash.</summary>
    public void SetValues(string account, double netLiq, double cash)
        => values[account] = (netLiq, cash);

    /// <summary>An account's last reported values, or false when none have been reported.</summary>
    public bool TryValues(string account, out (double NetLiq, double Cash) v)
        => values.TryGetValue(account, out v);

    /// <summary>What follows a step of the leader's position on a root. Advancing first keeps the trade's record from leaking
    /// across a reversal or a close; the target comes from that record.</summary>
    public Dictionary<Follower, CopyTarget> Targets(string root, int before, int now, IReadOnlyList<Follower> followers, string leaderAccount)
    {
        var plan = Resolve(root);
        var trade = Advance(root, before, now, plan, followers, leaderAccount);
        // Guard is +1 when the leader grew on the same side, -1 when it shrank, and 0 on an
        // opening, a reversal or an unchanged size. Resolve then forbids a same-side holding from
        // moving against that direction.
        var guard = before != 0 && Math.Sign(before) == Math.Sign(now) ? Math.Sign(Math.Abs(now) - Math.Abs(before)) : 0;
        var targets = new Dictionary<Follower, CopyTarget>();
        foreach (var f in followers) targets[f] = TargetOf(f, plan, trade, before, now, guard);
        return targets;
    }

    /// <summary>The target a follower lines up to against the leader's current position - from the running trade when it is
    /// on the leader's side, otherwise from a fresh one.</summary>
    public CopyTarget LineUpTarget(Follower f, string root, int leaderNow, IReadOnlyList<Follower> followers, string leaderAccount)
    {
        var plan = Resolve(root);
        // Start stores its trade under the root, so lining up against the opposite side replaces
        // the running record for every follower.
        var trade = leaderNow == 0 ? null
            : trades.TryGetValue(root, out var open) && open.Sign == Math.Sign(leaderNow)
                ? open : Start(root, leaderNow, plan, followers, leaderAccount);
        // Before and guard are both zero here, so pct takes the fixed target rather than scaling
        // what is held, and no direction clamp applies.
        return TargetOf(f, plan, trade, 0, leaderNow, 0);
    }

    private Trade? Advance(string root, int before, int now, CopyPlanConfig plan, IReadOnlyList<Follower> followers, string leaderAccount)
    {
        // A flat leader drops the record, so the next opening on this root works out fresh factors
        // and a fresh pool.
        if (now == 0) { trades.Remove(root); return null; }
        // The record carries on only for a same-side step when one exists. Peak keeps the largest
        // absolute size seen, which prealloc divides by.
        if (before != 0 && Math.Sign(before) == Math.Sign(now) && trades.TryGetValue(root, out var t))
        { t.Peak = Math.Max(t.Peak, Math.Abs(now)); return t; }
        return Start(root, now, plan, followers, leaderAccount); // opening, reversing, or restored from a restart
    }

    /// <summary>Works out each follower's factor for this trade, once, and holds it until the position closes.</summary>
    private Trade Start(string root, int now, CopyPlanConfig plan, IReadOnlyList<Follower> followers, string leaderAccount)
    {
        var trade = new Trade { Sign = Math.Sign(now), Peak = Math.Abs(now) };
        // netliq and cash read the leader's account values; where they or the follower's are missing the factor is NaN.
        var hasLeader = values.TryGetValue(leaderAccount, out var leader);
        foreach (var f in followers)
        {
            var factor = plan.Method switch
            {
                "exact" => 1,
                "ratio" or "pct" => RatioOf(f, plan),
                // The most contracts the follower will hold, as a whole number of at least one.
                "prealloc" => Math.Max(1, Math.Round(RatioOf(f, plan))),
                // The follower is held at the ratio of its own Net Liquidation or Available Cash to the leader's.
                "netliq" => hasLeader && leader.NetLiq > 0 && FollowerValues(f, out var fv) && fv.NetLiq > 0 ? fv.NetLiq / leader.NetLiq : double.NaN,
                "cash" => hasLeader && leader.Cash > 0 && FollowerValues(f, out var fc) && fc.Cash > 0 ? fc.Cash / leader.Cash : double.NaN,
                _ => 1
            };
            // A value ratio past the cap is stated once and capped.
            if (plan.Method is "netliq" or "cash" && factor > MaxFactor)
            {
                Log.Warn($"{f.Name}: {(plan.Method == "netliq" ? "Net Liquidation" : "Available Cash")} would size it x{factor:0.##} of the leader on {root}; "
                    + $"capped at x{MaxFactor} (the most Ratio, Pct Change and Pre Allocation allow). Check the account values.");
                factor = MaxFactor;
            }
            // A factor is recorded for every follower passed in, whether on or off, so FactorNow
            // can answer for any of them.
            trade.Factor[f.Name] = factor;
        }
        // Only followers on at the start enter the pool. Sorting by name keeps each index, and so
        // who gets the remainder, the same on every step of the trade.
        foreach (var f in followers.Where(x => IsOn(x, root)).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)) trade.Pool.Add(f.Name);
        trades[root] = trade;
        return trade;
    }

    /// <summary>The Net Liquidation and Available Cash of a follower's account - what its Rithmic session reports itself,
    /// otherwise what was reported for its configured account or its name - or false where none is known.</summary>
    private bool FollowerValues(Follower f, out (double NetLiq, double Cash) v)
    {
        // A session's own report is preferred over anything set through SetValues.
        if (f.Broker is Brokers.RithmicSession s && s.AccountValues is { } own)
        {
            v = own;
            return true;
        }
        // Reported values are looked up under the configured account, or under the follower's name
        // when none is configured.
        var account = f.Config.Account.Length > 0 ? f.Config.Account : f.Name;
        return values.TryGetValue(account, out v);
    }

    private static CopyTarget TargetOf(Follower f, CopyPlanConfig plan, Trade? trade, int before, int now, int guard)
    {
        // A flat leader flattens every follower under every method, including those that would
        // otherwise keep what they hold.
        if (now == 0) return CopyTarget.Of(0);
        var sign = Math.Sign(now);
        var size = Math.Abs(now);
        // A follower that had no factor recorded at the trade's start, or any follower when there
        // is no trade, is sized at 1.
        var factor = trade != null && trade.Factor.TryGetValue(f.Name, out var fx) ? fx : 1.0;
        switch (plan.Method)
        {
            case "pooled":
            {
                // The leader's size is split between the followers in the trade's pool, the remainder going to the first
                // in order; one outside the pool keeps what it holds.
                var index = trade == null ? -1
                    : trade.Pool.FindIndex(n => string.Equals(n, f.Name, StringComparison.OrdinalIgnoreCase));
                // KeepNow returns before the guard is read, so a follower outside the pool keeps
                // its holding unchanged, and is flattened only when against the leader.
                if (index < 0) return new(0, 0, false, guard, true, sign);
                var count = trade!.Pool.Count;
                // Integer split with the remainder handed out one each from the front of the pool.
                // For example, a leader size of 7 over 3 followers gives 7/3 = 2 with 1 left over,
                // so index 0 gets 3 and the others get 2 (3+2+2 = 7).
                var share = size / count + (index < size % count ? 1 : 0);
                return new(sign * share, 0, false, guard);
            }
            case "prealloc":
            {
                // The follower holds its factor at the trade's peak, and scales down with the leader from there.
                var peak = Math.Max(1, trade != null ? trade.Peak : size);
                // At the peak the follower holds exactly its factor, and below it the share is
                // proportional. For example, a factor of 4 with a peak of 10 and the leader now at
                // 5 gives Round(4*5/10) = 2. Peak never drops during a trade, so scaling back up
                // after a dip returns to the factor, not past it.
                return new(sign * Round(factor * size / peak), 0, false, guard);
            }
            case "netliq" or "cash":
                // Without the values, the follower keeps what it holds on the leader's side.
                if (double.IsNaN(factor)) return new(0, 0, false, guard, true, sign);
                // For example, a follower Net Liquidation of 50,000 against the leader's 100,000
                // gives 0.5, so a leader at 4 contracts gives a target of 2.
                return new(sign * Round(size * factor), 0, false, guard);
            case "pct":
            {
                // A step on the same side scales what the follower holds by the leader's own step.
                var fromNow = before != 0 && Math.Sign(before) == sign;
                // Scale is the leader's own step ratio. For example, going from 2 to 3 contracts
                // gives 1.5, so a follower holding 4 is taken to 6 rather than to the fixed
                // 3*factor.
                return new(sign * Round(size * factor), fromNow ? (double)size / Math.Abs(before) : 0, fromNow, guard);
            }
            default:
                return new(sign * Round(size * factor), 0, false, guard);
        }
    }

    private static int Round(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>The factor the running trade on this root gave this follower, or NaN where there is none.</summary>
    public double FactorNow(string root, string follower)
        => trades.TryGetValue(root, out var trade) && trade.Factor.TryGetValue(follower, out var f) ? f : double.NaN;

    private sealed class Trade
    {
        public int Sign;
        public int Peak;
        public readonly Dictionary<string, double> Factor = new(StringComparer.OrdinalIgnoreCase);

        // The followers on at the trade's start, in name order: the pool the pooled method splits the leader's size between.
        public readonly List<string> Pool = new();
    }
}
