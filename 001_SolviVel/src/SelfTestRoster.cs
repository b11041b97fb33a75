using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SolviVel;

/// <summary>
/// The Connections tab's promises: followers that do not start or stop with the process - one added,
/// removed, changed or disabled from the window takes effect at once and is saved to bridge.json;
/// a bad name, a zero multiplier, an unknown broker or the same NinjaTrader account twice is refused;
/// a Rithmic login waits for its password, which is never written to bridge.json; with nothing set
/// the squawk is Bloomberg Radio (local test: the station's playlist address, its redirect, its stream;
/// an address that moved or a web page instead of a stream is said plainly; STOP stops the stream;
/// a stream that drops is joined again); the headlines are read aloud (a local RSS feed: every new
/// headline once, without the feed's name, "too many requests" waited for with or without Retry-After,
/// the request naming the running version rather than a browser, STOP stopping the talking; the free
/// feed is asked about at most every 90 s whatever bridge.json says); a squawk page is saved and
/// reaches the player over its pipe.
/// </summary>
public static class SelfTestRoster
{
    public static async Task RunAsync(Action<string, bool> check)
    {
        string dir = Path.Combine(Path.GetTempPath(), "QuataroRosterTest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "bridge.json");
        await File.WriteAllTextAsync(path, """
            {
              "pipeName": "unused",
              "parityGraceSeconds": 0,
              "followers": [
                { "name": "P-A", "broker": "sim", "enabled": true, "multiplier": 1.0 }
              ]
            }
            """);
        using var cts = new CancellationTokenSource();
        var config = BridgeConfig.Load(path);
        var wire = new BridgeWire();
        var roster = new FollowerRoster(config, path, new RequestMeter(0, null), wire, cts.Token);
        config.Squawk.Pipe = "QuataroSquawkTest-" + Guid.NewGuid().ToString("N")[..8];
        // Nothing in the help page's way: the radio is the quiet sim, held open.
        config.Squawk.Helper = Path.Combine(dir, "no-player-here.exe");
        bool squawkDefaultIsRadio = config.Squawk.Source == "radio"
            && config.Squawk.RadioUrl == "https://playerservices.streamtheworld.com/api/livestream-redirect/WBBRAMAAC.aac";

        await using var feed = new LocalFeed();
        await using var station = new LocalRadio();
        var radioOut = new FakeRadio();
        config.Squawk.Feed = feed.Url;
        var voice = new FakeVoice();
        var squawk = new SquawkControl(config, s => wire.SendAsync(s, CancellationToken.None), voice, radioOut)
        { PollOverride = TimeSpan.FromMilliseconds(250) };
        var engine = new CopyEngine(config, () => roster.Followers, wire)
        { Roster = roster, Squawk = squawk };
        roster.Started += engine.OnFollowerStarted;
        Task run = engine.RunAsync(cts.Token);
        Task parity = engine.RunParityAsync(cts.Token);

        try
        {
            roster.StartEnabled();
            engine.Post(new LeaderMessage { Type = "hello", Session = "rostertest0000000", Leader = "Sim101", Armed = true });
            engine.Post(new LeaderMessage { Type = "snap_end" });
            await Until(() => roster.Followers.Count == 1 && roster.Followers[0].ReconciledGeneration >= 1);

            // -- add, live --
            engine.Post(Save("P-B", multiplier: 2));
            check("a follower added from the Connections tab starts at once, without a restart",
                await Until(() => roster.Followers.Any(f => f.Name == "P-B")));
            check("...and is saved to bridge.json", Saved(path, "") && Saved(path, "\"multiplier\": 2"));
            check("...and lines up with the leader", await Until(() => FollowerNamed(roster, "P-B").ReconciledGeneration >= 1, 4000));
            engine.Post(Position(1));
            check("...and copies the next trade (x2)", await Until(() => Pos(roster, "P-A") == 1 && Pos(roster, "P-B") == 2));

            // -- change: refused while it holds a copied position, applied once flat --
            engine.Post(new LeaderMessage { Type = "cfg_remove", Name = "P-B" });
            engine.Post(Save("P-B", multiplier: 3));
            await Task.Delay(300);
            check("removing or changing a follower that holds a copied position is refused",
                roster.Followers.Any(f => f.Name == "P-B") && Pos(roster, "P-B") == 2
                && Saved(path, "") && !Saved(path, "\"multiplier\": 3"));
            engine.Post(Position(0));
            await Until(() => Pos(roster, "P-A") == 0 && Pos(roster, "P-B") == 0);
            engine.Post(new LeaderMessage { Type = "cfg_remove", Name = "P-B" });
            check("once flat it can be removed: stopped and gone from bridge.json",
                await Until(() => !roster.Followers.Any(f => f.Name == "P-B") && !Saved(path, "\"P-B\"")));

            // -- validation: nothing written that the next start misses --
            string before = File.ReadAllText(path);
            engine.Post(Save("bad\"name"));                        // quote would break the JSON
            engine.Post(Save("P-C", multiplier: 0));               // no multiplier
            engine.Post(Save("P-D", broker: "fxcm"));              // unknown kind
            engine.Post(Save("NT-1", broker: "ninjatrader", account: "Sim102"));
            engine.Post(Save("NT-2", broker: "ninjatrader", account: "Sim102"));  // same account
            await Until(() => Saved(path, "\"NT-1\""), 5000);
            await Task.Delay(400);
            check("a bad name, a zero multiplier or an unknown broker is refused; bridge.json keeps only good changes",
                !Saved(path, "bad") && !Saved(path, "P-C") && !Saved(path, "fxcm") && Saved(path, "\"NT-1\""));
            check("the same NinjaTrader account cannot be two followers", !Saved(path, "\"NT-2\""));
            engine.Post(new LeaderMessage { Type = "cfg_remove", Name = "NT-1" });
            await Until(() => !Saved(path, "\"NT-1\""));

            // -- disable: stops it, kept in the file ready for next time --
            engine.Post(Save("P-A", enabled: false));
            check("disabling stops the follower and keeps it in bridge.json as disabled",
                await Until(() => !roster.Followers.Any(f => f.Name == "P-A"))
                    && Saved(path, "") && Saved(path, "\"enabled\": false"));
            check("bridge.json written by the Connections tab loads again",
                BridgeConfig.Load(path).Followers.Count == 1 && File.ReadAllText(path) != before);

            // -- Rithmic: named once, a login waits for its password, and it is saved on its own --
            engine.Post(Save("R-NEW", broker: "rithmic", system: "Rithmic Test", user: "someone"));
            check("a Rithmic login can be added; with no password stored it waits, and no password is in bridge.json",
                await Until(() => Saved(path, "\"R-NEW\"")
                    && roster.Followers.Any(f => f.Name == "R-NEW")) && !Secrets.Has("R-NEW") && !Saved(path, "password"));

            // -- the squawk: Bloomberg Radio with nothing set up --
            check("with nothing set, the squawk is Bloomberg Radio, live (no window, no sign-in)", squawkDefaultIsRadio);
            await RadioChecksAsync(check, config, engine, squawk, station, radioOut, dir, text => Saved(path, text));

            // -- the headlines are read aloud --
            config.Squawk.Source = "headlines";
            feed.Add("FinancialJuice: Old news from this morning");   // already there when the play starts: not read
            feed.Add("FinancialJuice: Fed holds rates at 4.25%");
            engine.Post(new LeaderMessage { Type = "squawk", Play = true });
            check("PLAY says the newest headline at once (and only that one), without the feed's name in front",
                await Until(() => voice.Said().Count == 1 && voice.Said()[0] == "Fed holds rates at 4.25%")
                && squawk.LastState.Contains("\"playing\":true"));
            check("...the window and every chart's button show it playing",
                await Until(() => squawk.LastState.Contains("read aloud")));
            feed.Add("FinancialJuice: US CPI 3.1% vs 3.0% expected");
            check("...then every new headline as it comes",
                await Until(() => voice.Said().Count == 2 && voice.Said()[1] == "US CPI 3.1% vs 3.0% expected"));
            await Task.Delay(800);
            check("...each once only", voice.Said().Count == 2);

            // -- a feed that does not answer, and one that is too busy --
            feed.Failing = true;
            check("a headline feed that does not answer is reported, and it keeps trying",
                await Until(() => squawk.LastState.Contains("did not answer")));
            feed.Failing = false;
            check("the feed's request says honestly what it is, with the running version (no browser's name)",
                feed.LastUserAgent.Contains("Quataro/" + Updater.RunningVersion)
                && !feed.LastUserAgent.Contains("Mozilla"));
            feed.TooManySeconds = 5;
            check("a feed that says \"too many requests\" is waited for, and the button stays playing (the wait goes to the log only)",
                await Until(() => squawk.Headlines.QuietUntil > DateTime.UtcNow)
                && squawk.LastState.Contains("\"playing\":true") && !squawk.LastState.Contains("wait"));
            int askedBusy = feed.Requests;
            await Task.Delay(1200);   // the poll is sub-second while one waits: a busy feed is not asked again before its wait ends
            check("...and is not asked again before the wait it gave (polled every 250 ms here)",
                feed.Requests == askedBusy);

            // -- STOP while it waits, then PLAY: the button follows the click, and the asking still waits --
            engine.Post(new LeaderMessage { Type = "squawk", Play = false });
            await Until(() => squawk.LastState.Contains("\"playing\":false"));
            engine.Post(new LeaderMessage { Type = "squawk", Play = true });
            check("STOP then PLAY inside the wait shows playing at once, and still does not ask the feed before the wait ends",
                await Until(() => squawk.LastState.Contains("read aloud"))
                && squawk.LastState.Contains("\"playing\":true")
                && feed.Requests == askedBusy);
            feed.TooManySeconds = 0;
            feed.Add("FinancialJuice: Oil jumps 3%");
            check("...and it carries on when the feed is back",
                await Until(() => voice.Said().LastOrDefault() == "Oil jumps 3%", 10000));

            // -- a feed that gives no wait is still met with a wait almost twice as long each time, not every poll --
            squawk.Headlines.BusyWait = TimeSpan.FromSeconds(1);
            feed.TooManyNoWait = true;
            await Until(() => feed.BusyAt().Count >= 3, 10000);
            feed.TooManyNoWait = false;
            var busy = feed.BusyAt();
            double waitedFirst = busy.Count >= 3 ? (busy[1] - busy[0]).TotalSeconds : 0;
            double waitedSecond = busy.Count >= 3 ? (busy[2] - busy[1]).TotalSeconds : 0;
            check($"a \"too many requests\" with no wait of its own waits the floor, then twice that (waited {waitedFirst:0.0} s, then {waitedSecond:0.0} s)",
                waitedFirst >= 0.95 && waitedSecond >= 1.95);
            squawk.Headlines.BusyWait = TimeSpan.FromSeconds(90);
            feed.Add("FinancialJuice: Gold at a record");
            check("...and it carries on after that too",
                await Until(() => voice.Said().LastOrDefault() == "Gold at a record", 10000));

            // -- the free feed is asked about no faster than every 90 s, whatever bridge.json says --
            var floored = new SquawkControl(new BridgeConfig { Squawk = { PollSeconds = 10 } }, _ => Task.CompletedTask, new FakeVoice());
            check("a bridge.json saved by 0.6.1 (\"pollSeconds\": 10) still asks the free feed at most every 90 s",
                floored.PollEvery() == TimeSpan.FromSeconds(90) && new SquawkConfig().PollSeconds >= 90);

            // -- STOP still stops --
            engine.Post(new LeaderMessage { Type = "squawk", Play = false });
            check("STOP stops talking at once and shows stopped", await Until(() => voice.Stops > 0 && squawk.LastState.Contains("\"playing\":false")));
            // ...and reads nothing after it
            int saidAtStop = voice.Said().Count;
            feed.Add("FinancialJuice: After the stop");
            await Task.Delay(800);
            check("...and nothing more is read after STOP", voice.Said().Count == saidAtStop);

            // -- STOP then PLAY while a conditional request is in flight restarts cleanly --
            // PLAY says the newest headline, in the background; STOP must not leave that speech going, and
            // PLAY again must not be forgotten because the poll still counted the previous play as running.
            engine.Post(new LeaderMessage { Type = "squawk", Play = true });
            await Until(() => voice.Said().Count == saidAtStop + 1);
            engine.Post(new LeaderMessage { Type = "squawk", Play = false });
            await Until(() => squawk.LastState.Contains("\"playing\":false"));
            // let that first check finish and find nothing unread, so the next PLAY's check is one that comes back with 304
            int notModified = feed.NotModified;
            await Task.Delay(400);
            engine.Post(new LeaderMessage { Type = "squawk", Play = true });
            // an unchanged feed answers 304, saying nothing more; PLAY must still say the newest headline at once
            check("PLAY again with no news asks \"anything new?\" (ETag) and still says the newest headline, so you hear it works",
                await Until(() => voice.Said().Count == saidAtStop + 2
                    && voice.Said()[saidAtStop + 1] == "After the stop")
                    && feed.NotModified > notModified);
            engine.Post(new LeaderMessage { Type = "squawk", Play = false });
            await Until(() => squawk.LastState.Contains("\"playing\":false"));

            // -- "PLAY again right away works": while the wait is up, STOP then PLAY must still say the newest headline --
            // the background poll's due time must not make the replay wait for its next tick
            squawk.PollOverride = TimeSpan.FromSeconds(3);   // this test's running means "asked, waiting for a tick"
            await Task.Delay(400);                           // let the poll sit out a full, longer wait first
            engine.Post(new LeaderMessage { Type = "squawk", Play = true });   // says the newest headline at once; nothing new is due
            await Until(() => voice.Said().Count == saidAtStop + 3);
            engine.Post(new LeaderMessage { Type = "squawk", Play = false });
            await Until(() => squawk.LastState.Contains("\"playing\":false"));
            int askedBeforeReplay = feed.Requests;
            engine.Post(new LeaderMessage { Type = "squawk", Play = true });
            check("STOP then PLAY moments after the last request says the newest headline at once without asking the feed again (its floor)",
                await Until(() => voice.Said().Count == saidAtStop + 4
                    && voice.Said()[saidAtStop + 3] == "After the stop")
                    && feed.Requests == askedBeforeReplay);
            engine.Post(new LeaderMessage { Type = "squawk", Play = false });
            await Until(() => squawk.LastState.Contains("\"playing\":false"));
            squawk.PollOverride = TimeSpan.FromMilliseconds(250);

            // -- Windows' own voice itself --
            if (OperatingSystem.IsWindows())
            {
                var windowsVoice = new WindowsVoice(0);
                windowsVoice.Speak("Quataro check");       // quiet: on the silent voice setting
                check("Windows' own voice is there to read the headlines (checked silently)",
                    windowsVoice.Problem == "" && windowsVoice.WaitUntilDone(10_000));
            }
            else
                check("(Windows' own voice: checked on Windows only)", true);

            // -- the player channel --
            // the squawk reaches the player over a pipe the window provides; a cfg_squawk from the window saves it
            engine.Post(new LeaderMessage { Type = "cfg_squawk", Source = "page", Url = "https://squawk.example/live" });
            check("the squawk source and page are saved from the Connections tab",
                await Until(() => Saved(path, "https://squawk.example/live") && Saved(path, "\"source\": \"page\"")));
            engine.Post(new LeaderMessage { Type = "cfg_squawk", Url = "not a page" });
            await Task.Delay(200);
            check("...and something that is not a web page is refused",
                Saved(path, "https://squawk.example/live") && !Saved(path, "not a page"));

            // with no player installed, PLAY says exactly where it looked rather than opening nothing silently
            engine.Post(new LeaderMessage { Type = "squawk", Play = true });
            check("PLAY with no player installed says where it looked",
                await Until(() => squawk.LastState.Contains("was not found"), 5000));

            // with a player answering on the pipe, PLAY reaches it and its state comes back for every chart to show
            var heard = new ConcurrentQueue<string>();
            _ = Task.Run(async () =>
            {
                using var server = new NamedPipeServerStream(config.Squawk.Pipe, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cts.Token);
                using var reader = new StreamReader(server, new UTF8Encoding(false), false, 4096, leaveOpen: true);
                using var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
                string? line;
                while ((line = await reader.ReadLineAsync(cts.Token)) != null)
                {
                    heard.Enqueue(line);
                    string playing = line.Contains("\"play\"") ? "true" : "false";
                    await writer.WriteLineAsync("{\"type\":\"squawk_state\",\"playing\":" + playing
                        + ",\"audio\":" + playing + ",\"url\":\"x\",\"note\":\"\"}");
                }
            });
            engine.Post(new LeaderMessage { Type = "squawk", Play = true });
            check("PLAY reaches the player with the saved page, and its state comes back for every chart",
                await Until(() => heard.Any(l => l.Contains("\"cmd\":\"play\"") && l.Contains("squawk.example/live"))
                    && squawk.LastState.Contains("\"playing\":true")));
            engine.Post(new LeaderMessage { Type = "squawk", Play = false });
            check("STOP reaches it too", await Until(() => heard.Any(l => l.Contains("\"cmd\":\"stop\""))
                && squawk.LastState.Contains("\"playing\":false")));

            // -- TradeDay's members site needs no address, and typing its own is understood --
            check("TradeDay's members site is known in any case or page there, and nothing else is",
                SquawkConfig.IsTradeDay("https://members.tradeday.com/")
                && SquawkConfig.IsTradeDay("HTTPS://Members.TradeDay.com")
                && SquawkConfig.IsTradeDay("https://members.tradeday.com/squawk")
                && !SquawkConfig.IsTradeDay("https://www.tradeday.com/")
                && !SquawkConfig.IsTradeDay("https://members.tradeday.com.example/")
                && !SquawkConfig.IsTradeDay("https://squawk.example/?members.tradeday.com")
                && !SquawkConfig.IsTradeDay("")
                && !SquawkConfig.IsTradeDay(null));
            int heardBeforeTd = heard.Count;
            engine.Post(new LeaderMessage { Type = "cfg_squawk", Source = "page", Url = "https://members.tradeday.com/" });
            bool tradeDaySaved = await Until(() => Saved(path, "\"url\": \"https://members.tradeday.com/\"")
                && Saved(path, "\"source\": \"page\""));
            engine.Post(new LeaderMessage { Type = "squawk", Play = true });
            // the player from the previous check is still listening on the same connection
            check("TradeDay's live squawk is saved as the \"page\" source with the members site's address, and PLAY sends the player exactly that address",
                tradeDaySaved && await Until(() => heard.Skip(heardBeforeTd)
                    .Any(l => l.Contains("\"cmd\":\"play\"") && l.Contains("\"url\":\"https://members.tradeday.com/\""))
                    && squawk.LastState.Contains("\"playing\":true")));
            engine.Post(new LeaderMessage { Type = "squawk", Play = false });
            await Until(() => squawk.LastState.Contains("\"playing\":false"));

            // the page playing, then the headlines chosen: their PLAY stops the page, so one engine sounds
            engine.Post(new LeaderMessage { Type = "squawk", Play = true });
            await Until(() => squawk.LastState.Contains("\"playing\":true"));
            int stopsBefore = heard.Count(l => l.Contains("\"cmd\":\"stop\""));
            config.Squawk.Source = "headlines";
            engine.Post(new LeaderMessage { Type = "squawk", Play = true });
            check("PLAY on another source stops the page window first, and the headlines play",
                await Until(() => heard.Count(l => l.Contains("\"cmd\":\"stop\"")) > stopsBefore && squawk.Headlines.Playing));
            engine.Post(new LeaderMessage { Type = "squawk", Play = false });
            await Until(() => squawk.LastState.Contains("\"playing\":false"));
        }
        catch (Exception ex)
        {
            check("Connections self-test crashed: " + ex.Message, false);
        }

        cts.Cancel();
        try { await Task.WhenAll(run, parity).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        await roster.StopAllAsync();
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    /// <summary>The squawk with nothing in the help page's way: Bloomberg Radio, pointed at a tiny local stream.
    /// A radio whose address redirects, then serves its audio until the bridge stops it;
    /// STOP stops it at once; an address that moved or a web page instead of a stream is said plainly;
    /// and a squawk picked in the Connections tab is saved.</summary>
    private static async Task RadioChecksAsync(Action<string, bool> check, BridgeConfig config, CopyEngine engine,
        SquawkControl squawk, LocalRadio station, FakeRadio radioOut, string dir, Func<string, bool> inFile)
    {
        // -- what an existing bridge.json means --
        string oldFile = Path.Combine(dir, "old-squawk.json");
        File.WriteAllText(oldFile, """
            { "followers": [], "squawk": { "source": "headlines", "pollSeconds": 10 } }
            """);
        string chosenFile = Path.Combine(dir, "chosen-squawk.json");
        File.WriteAllText(chosenFile, """
            { "followers": [], "squawk": { "source": "headlines", "sourceChosen": true } }
            """);
        string handFile = Path.Combine(dir, "hand-squawk.json");
        File.WriteAllText(handFile, """
            { "followers": [], "squawk": { "source": "headlines", "sourceChosen": false } }
            """);
        check("a bridge.json from before 0.7.1 (\"source\": \"headlines\", the old default) plays Bloomberg Radio;"
            + " one picked or typed in since stays",
            BridgeConfig.Load(oldFile).Squawk.Source == "radio" && BridgeConfig.Load(oldFile).Squawk.SourceChosen == false
            && BridgeConfig.Load(chosenFile).Squawk.Source == "headlines"
            && BridgeConfig.Load(handFile).Squawk.Source == "headlines");

        // -- PLAY joins the station's live stream (its playlist address, then its redirect) and plays it in the bridge --
        config.Squawk.RadioUrl = station.Url + "redirect";
        engine.Post(new LeaderMessage { Type = "squawk", Play = true });
        check("PLAY joins the station's live stream (after its redirect) and plays it in the bridge:"
            + " the button shows playing, with sound",
            await Until(() => radioOut.Played.Count == 1 && squawk.LastState.Contains("playing: Bloomberg Radio, live"))
            && radioOut.Played[0] == station.Url + "live.aac"
            && squawk.LastState.Contains("\"audio\":true") && radioOut.Running == 1);
        engine.Post(new LeaderMessage { Type = "squawk", Play = false });
        check("STOP stops it at once and shows stopped", await Until(() => radioOut.Running == 0 && squawk.LastState.Contains("\"playing\":false")));

        // -- a quick STOP while the stream is still being opened must win --
        // the player connects several seconds before it plays, and STOP used to land while it was opening:
        // the stop then found nothing playing, and when it opened it played anyway, showing playing
        radioOut.OpenMs = 600;
        int playedBefore = radioOut.Played.Count;
        engine.Post(new LeaderMessage { Type = "squawk", Play = true });
        bool opening = await Until(() => radioOut.Played.Count == playedBefore + 1) && squawk.LastState.Contains("starting");
        engine.Post(new LeaderMessage { Type = "squawk", Play = false });   // lands while it is still opening
        engine.Post(new LeaderMessage { Type = "squawk", Play = true });    // and PLAY right after it
        check("while the stream opens the button says starting; STOP and PLAY then wait for that open:"
            + " one plays, never two at once",
            opening && await Until(() => radioOut.Running == 1 && squawk.LastState.Contains("playing: Bloomberg"), 5000) && radioOut.MostAtOnce == 1);
        radioOut.OpenMs = 0;

        // -- a stream that closes while it is meant to be on is noticed and opened again, said plainly --
        int played = radioOut.Played.Count;
        radioOut.DropNow();                  // the connection reset while the clip plays
        check("a stream that drops is said plainly and joined again by itself (2 s later)",
            await Until(() => squawk.LastState.Contains("joining it again"))
            && await Until(() => radioOut.Played.Count == played + 1 && radioOut.Running == 1, 5000));
        engine.Post(new LeaderMessage { Type = "squawk", Play = false });
        await Until(() => radioOut.Running == 0 && squawk.LastState.Contains("\"playing\":false"));

        // -- an address that has moved, then one that is a web page, are each said plainly, nothing plays --
        int playedSoFar = radioOut.Played.Count;
        config.Squawk.RadioUrl = station.Url + "gone";
        engine.Post(new LeaderMessage { Type = "squawk", Play = true });
        bool moved = await Until(() => squawk.LastState.Contains("not found (404)"));
        engine.Post(new LeaderMessage { Type = "squawk", Play = false });
        await Until(() => squawk.LastState.Contains("\"playing\":false"));
        config.Squawk.RadioUrl = station.Url + "page";                 // a playlist address answered with a web page
        engine.Post(new LeaderMessage { Type = "squawk", Play = true });
        bool page = await Until(() => squawk.LastState.Contains("a web page"));
        engine.Post(new LeaderMessage { Type = "squawk", Play = false });
        await Until(() => squawk.LastState.Contains("\"playing\":false"));
        check("an address that moved (404) or a web page instead of a stream"
            + " is said plainly, and nothing plays", moved && page && radioOut.Played.Count == playedSoFar);

        // -- picking another squawk from the Connections tab stops it and changes the source --
        config.Squawk.RadioUrl = station.Url + "live.aac";
        engine.Post(new LeaderMessage { Type = "squawk", Play = true });
        await Until(() => radioOut.Running == 1);
        engine.Post(new LeaderMessage { Type = "cfg_squawk", Source = "headlines" });
        check("picking the headline squawk in the Connections tab stops the radio and is saved as a choice",
            await Until(() => radioOut.Running == 0 && inFile("\"source\": \"headlines\"") && inFile("\"sourceChosen\": true")));
        engine.Post(new LeaderMessage { Type = "cfg_squawk", Source = "radio" });
        check("...and picking Bloomberg Radio again saves it", await Until(() => inFile("\"source\": \"radio\"")));

        config.Squawk.RadioUrl = "https://playerservices.streamtheworld.com/api/livestream-redirect/WBBRAMAAC.aac";   // the quiet sim for whatever follows in this file
    }

    private static LeaderMessage Save(string name, string broker = "sim", double multiplier = 1,
        bool enabled = true, string account = "", string system = "", string user = "") => new()
    {
        Type = "cfg_save", Name = name, Broker = broker, Enabled = enabled, Multiplier = multiplier,
        OrderEntry = "Automated", Account = account, SystemName = system, User = user
    };

    private static LeaderMessage Position(int signed) => new()
    {
        Type = "position", Ts = DateTime.UtcNow.ToString("o"),
        Account = "Sim101", Instrument = "NQ 12-26", Root = "NQ", Expiry = "2026-12",
        MarketPosition = signed > 0 ? "Long" : signed < 0 ? "Short" : "Flat", Qty = Math.Abs(signed)
    };

    private static int Pos(FollowerRoster roster, string name)
    {
        var f = roster.Followers.FirstOrDefault(x => x.Name == name);
        return f != null && f.Broker.Positions().TryGetValue("NQZ6", out int q) ? q : 0;
    }

    private static Follower FollowerNamed(FollowerRoster roster, string name) =>
        roster.Followers.First(f => f.Name == name);

    private static bool Saved(string path, string text) => File.ReadAllText(path).Contains(text);

    private static async Task<bool> Until(Func<bool> condition, int timeoutMs = 3000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try { if (condition()) return true; } catch { }
            await Task.Delay(10);
        }
        try { return condition(); } catch { return false; }
    }

    /// <summary>The radio by hand: it records what it was sent and holds the connection open the way a radio does.
    /// STOP unwinds it at once; a drop ends it with an error.</summary>
    private sealed class FakeRadio : IRadioOutput
    {
        public List<string> Played { get; } = new();
        public string Problem => "";
        /// <summary>Streams running at this moment: the bridge must keep this at most one.</summary>
        public int Running => Volatile.Read(ref running);
        /// <summary>The most that were ever running together.</summary>
        public int MostAtOnce => Volatile.Read(ref mostAtOnce);
        /// <summary>How long a stream takes to open; where a stream is still being opened is the risky moment.</summary>
        public volatile int OpenMs;
        private int running;
        private int mostAtOnce;
        private CancellationTokenSource drop = new();

        /// <summary>Close what is joined while it is meant to be playing, the way a radio resets.</summary>
        public void DropNow() { lock (Played) drop.Cancel(); }

        public async Task RunAsync(string url, Action started, CancellationToken ct)
        {
            CancellationToken dropped;
            lock (Played)
            {
                Played.Add(url);
                if (drop.IsCancellationRequested) drop = new CancellationTokenSource();
                dropped = drop.Token;
            }
            int now = Interlocked.Increment(ref running);
            for (int max; now > (max = Volatile.Read(ref mostAtOnce));)
                if (Interlocked.CompareExchange(ref mostAtOnce, now, max) == max) break;
            try
            {
                if (OpenMs > 0) await Task.Delay(OpenMs);
                if (ct.IsCancellationRequested) return;
                started();
                // it rests until it is stopped or stops answering, the way a playing radio rests;
                // a reset looks the same as the connection closing
                using var either = CancellationTokenSource.CreateLinkedTokenSource(ct, dropped);
                try { await Task.Delay(Timeout.Infinite, either.Token); }
                catch (OperationCanceledException) { }
                if (!ct.IsCancellationRequested && dropped.IsCancellationRequested)
                    throw new IOException("the connection was reset");
            }
            finally { Interlocked.Decrement(ref running); }
        }
    }

    /// <summary>A radio's standing address: it sends a listener who asks for the stream somewhere else.</summary>
    private sealed class LocalRadio : IAsyncDisposable
    {
        public string Url { get; }
        private readonly HttpListener listener = new();

        public LocalRadio()
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://localhost:{port}/radio/";
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { break; }
                try
                {
                    string path = context.Request.Url!.AbsolutePath;
                    if (path.EndsWith("/redirect"))
                    {
                        context.Response.StatusCode = 302;
                        context.Response.AddHeader("Location", Url + "live.aac");
                    }
                    else if (path.EndsWith("/live.aac"))
                    {
                        context.Response.ContentType = "audio/aacp";
                        var clip = new byte[256];   // the serving clip, then the client holds the connection open
                        await context.Response.OutputStream.WriteAsync(clip);
                    }
                    else if (path.EndsWith("/page"))
                    {
                        context.Response.ContentType = "text/html";
                        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("<html>Listen live</html>"));
                    }
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
                catch { }
            }
        }

        public ValueTask DisposeAsync()
        {
            try { listener.Stop(); } catch { }
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>Windows' voice, pretended: records what was said and can be asked to stop.</summary>
    private sealed class FakeVoice : IHeadlineVoice
    {
        private readonly List<string> said = new();
        private int stops;
        public string Problem => "";
        public int Stops => Volatile.Read(ref stops);
        public void Speak(string text) { lock (said) said.Add(text); }
        public void Stop() => Interlocked.Increment(ref stops);
        public List<string> Said() { lock (said) return said.ToList(); }
    }

    /// <summary>A local headline feed, held in memory.</summary>
    private sealed class LocalFeed : IAsyncDisposable
    {
        public string Url { get; }
        public volatile bool Failing;
        /// <summary>When on, every answer is "too busy" with a wait: how long the feed asks for.</summary>
        public volatile int TooManySeconds;
        /// <summary>When on, every answer is "too busy" without a wait: the feed asks for none.</summary>
        public volatile bool TooManyNoWait;
        public int Requests;
        public int NotModified;
        /// <summary>The most recent item first, the way a feed is.</summary>
        private readonly List<(int Id, string Title)> items = new();
        private readonly HttpListener listener = new();
        private int nextId;
        private int version;
        public volatile string LastUserAgent = "";
        /// <summary>When each "too busy" with nothing to wait was answered, in order: how the feed's own pace is seen.</summary>
        private readonly List<DateTime> busyAt = new();

        public LocalFeed()
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://localhost:{port}/feed/";
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = Task.Run(ServeAsync);
        }

        /// <summary>Every moment a "too busy" with nothing to wait is answered, earliest first.</summary>
        public List<DateTime> BusyAt() { lock (busyAt) return busyAt.ToList(); }

        public void Add(string title)
        {
            lock (items)
            {
                items.Insert(0, (++nextId, title));
                version++;
            }
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { break; }
                try
                {
                    Interlocked.Increment(ref Requests);
                    LastUserAgent = context.Request.UserAgent ?? "";
                    if (TooManySeconds > 0 || TooManyNoWait)
                    {
                        context.Response.StatusCode = 429;
                        // The service's plain wait asked for, or the unexplained form that makes the
                        // bridge decide its own.
                        if (TooManySeconds > 0)
                            context.Response.AddHeader("Retry-After", TooManySeconds.ToString());
                        else
                            lock (busyAt) busyAt.Add(DateTime.UtcNow);
                        context.Response.Close();
                        continue;
                    }
                    if (Failing)
                    {
                        context.Response.StatusCode = 503;
                        context.Response.Close();
                        continue;
                    }
                    string etag;
                    lock (items) etag = "\"v" + version + "\"";
                    // -- asked whether anything is new, without sending it again --
                    if (context.Request.Headers["If-None-Match"] == etag)
                    {
                        Interlocked.Increment(ref NotModified);
                        context.Response.StatusCode = 304;
                        context.Response.Close();
                        continue;
                    }
                    context.Response.AddHeader("ETag", etag);
                    var xml = new StringBuilder("<rss version=\"2.0\"><channel><title>test</title>");
                    lock (items)
                        foreach (var (id, title) in items)
                            xml.Append("<item><title>").Append(System.Security.SecurityElement.Escape(title))
                               .Append("</title><guid isPermaLink=\"false\">").Append(id)
                               .Append("</guid></item>");
                    xml.Append("</channel></rss>");
                    byte[] body = Encoding.UTF8.GetBytes(xml.ToString());
                    context.Response.ContentType = "application/rss+xml";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
                catch { }
            }
        }

        public ValueTask DisposeAsync()
        {
            try { listener.Stop(); } catch { }
            return ValueTask.CompletedTask;
        }
    }
}
