using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Google.Protobuf;
using SolviVel.Brokers;
using SolviVel.Brokers.Rithmic;

namespace SolviVel
{
	public static partial class SelfTestRithmic
	{
		private static async Task RefusalAnswersAsync(Action<string, bool> check, MockRithmic mock, BridgeConfig bridge, CancellationToken ct)
		{
			// Example: "13" and "permission\tdenied\r\n" become "13; permission denied". A
			// 1000-character part is cut so the whole line is 300 characters.
			check("Rithmic's words are kept as one line: its parts joined with \"; \", tabs and line breaks gone, at most 300 characters", RithmicRefusal.Words(["13", "permission\tdenied\r\n"], "") == "13; permission denied"
				&& RithmicRefusal.Words(["7", new string('x', 1000)], "").Length == 300
				&& !RithmicRefusal.Words(["a\nb", "c\td"], "").Any(char.IsControl));
			// The meaning follows the words "permission denied" in any case as well as a bare 13.
			// "99; Permission Denied" and "13" both give the same text.
			string meaning13 = RithmicRefusal.Meaning("13; permission denied", false);
			check("Rithmic's 13 'permission denied' in plain words: the User ID and password are fine; sign the login's Rithmic agreements in R|Trader Pro on that System (the usual cause), otherwise the firm must enable it; Allow Plugins does not change it",
				meaning13.Contains("the User ID and password are fine, but Rithmic will not let this login in yet") && meaning13.Contains("agreements")
				&& meaning13.Contains("log in once with R|Trader Pro on the same System") && meaning13.Contains("ask them") && meaning13.Contains("'Allow Plugins' does not change this")
				&& meaning13.Contains("another program still logged in with this User ID")
				&& meaning13 == RithmicRefusal.Meaning("13", false) && meaning13 == RithmicRefusal.Meaning("99; Permission Denied", false));
			check("...words that say the User ID or password is wrong read as such (New password...); any other words are left as Rithmic's own",
				RithmicRefusal.Meaning("7; invalid login", false).Contains("New password...") && RithmicRefusal.Meaning("1039; Invalid password", false).Contains("does not take this User ID and password")
				&& RithmicRefusal.Meaning("5; try again later", false) == "");
			// The fixed local noon gives known clock times. Minus 3 minutes is 11:57 today, minus
			// 2 hours is 10:00, and minus 13 hours is 23:00 the day before.
			DateTime now = new(2026, 10, 13, 12, 0, 0, DateTimeKind.Local);
			var refused = new Refusal("Phidias-1", Ticks(now.AddMinutes(-3)), "order", "13; permission denied", false, false);
			var yesterday = refused with {AtTicks = Ticks(now.AddHours(-13)), FromFile = true};
			var earlierToday = refused with {AtTicks = Ticks(now.AddHours(-2)), FromFile = true};
			check("when: a refusal of this run says \"today, in this bridge run\"; one read from the file says \"earlier today\" or \"yesterday\", \"in an earlier bridge run\", and never \"this bridge run\"",
				RithmicRefusal.When(refused, now) == "at 11:57 today, in this bridge run" && RithmicRefusal.When(earlierToday, now) == "at 10:00 earlier today, in an earlier bridge run"
				&& RithmicRefusal.When(yesterday, now) == "at 23:00 yesterday, in an earlier bridge run"
				&& !RithmicRefusal.Already(earlierToday, "Rithmic Test", now).Contains("this bridge run") && !RithmicRefusal.Already(yesterday, "Rithmic Test", now).Contains("this bridge run"));
			string already = RithmicRefusal.Already(refused, "Rithmic Paper Trading", now);
			check("an \"already refused\" says when, for which follower, at which plant, Rithmic's exact words, what they mean, and what allows one more try",
				already.StartsWith(@"Rithmic already refused this User ID and password on ""Rithmic Paper Trading"" at 11:57 today, in this bridge run (when ""Phidias-1"" logged in, at the order-plant login).")
				&& already.Contains(@"Rithmic's words: ""13; permission denied"".")
				&& already.Contains("the User ID and password are fine") && already.Contains("corrected User ID or System")
				&& already.Contains("typed in the Connections form") && already.Contains("right-click > Restart the bridge"));
			string storedRefused = RithmicRefusal.StoredRefused(refused, "Phidias-1", now);
			check("...one more try is \"a different password (typed in the Connections form)\", never New password... as such; the password prompt says only Restart the bridge gives the same stored password one more try",
				already.Contains("a different password (typed in the Connections form)") && !already.Contains("System (Refresh), New password...")
				&& storedRefused.StartsWith("Rithmic refused the password stored for \"Phidias-1\" at 11:57 today, in this bridge run (when \"Phidias-1\" logged in, at the order-plant login): \"13; permission denied\".")
				&& storedRefused.Contains("not sent again with this User ID and System; only right-click > Restart the bridge gives it one more try")
				&& storedRefused.EndsWith("press Enter with nothing typed to stop here."));
			var wordless = refused with {Words = ""};
			// An empty plant together with FromFile is how a line written by an older bridge, with
			// three fields, loads.
			var wordlessOld = new Refusal("R-old", Ticks(now.AddHours(-2)), "", "", false, true);
			check("a refusal with no words: one of this run (or a new line) says Rithmic gave none, never that an older bridge recorded it; only an older bridge's line (no plant) says its words were not kept",
				RithmicRefusal.Already(wordless, "Rithmic Test", now).Contains("Rithmic gave no words with it.") && !RithmicRefusal.Already(wordless, "Rithmic Test", now).Contains("older bridge")
				&& !RithmicRefusal.Already(wordless with {FromFile = true}, "Rithmic Test", now).Contains("older bridge") && RithmicRefusal.StoredRefused(wordless, "Phidias-1", now).Contains("login). Rithmic gave no words with it.")
				&& RithmicRefusal.Already(wordlessOld, "Rithmic Test", now).Contains("were not kept with it (an older bridge recorded this refusal")
				&& RithmicRefusal.StoredRefused(wordlessOld, "R-old", now).Contains("logged in). Rithmic's words were not kept"));

			// ---- refused-logins.bin ----
			string refusalsTemp = Path.Combine(Path.GetTempPath(), "quataro-selftest-refused3-" + Guid.NewGuid().ToString("N")[..8] + ".bin");
			// Refusals remembered from earlier checks are dropped, and the file is pointed at a
			// temporary path. Nothing from before leaks in, and nothing here is written to the
			// real refused-logins.bin.
			RithmicSession.ForgetRefusedForTest();
			RithmicSession.RefusedFile = refusalsTemp;
			mock.NoApiUsers["mocknoapi2"] = true;                   // its first login of this run: a 13
			mock.RejectUsers["mockreject"] = ["9", "request rejected"];
			try
			{
				// The attempt count is taken before the three logins. Only the first two may reach
				// the mock, so the second mockreject login must be blocked locally.
				int tries = mock.LoginAttempts;
				string said13 = await Attempt("R-k13", "mocknoapi2", "pw-k13"), saidRej = await Attempt("R-rej", "mockreject", "pw-rej");
				string saidRej2 = await Attempt("R-rej2", "mockreject", "pw-rej");
				var recorded13 = RithmicSession.RefusalOf("mocknoapi2", "Rithmic Test", "pw-k13"); var recordedRej = RithmicSession.RefusalOf("mockreject", "Rithmic Test", "pw-rej");
				check("a login refused just now keeps who, when, which plant and Rithmic's words, and says at once what 13 means",
					recorded13 is not null && recorded13.Follower == "R-k13" && recorded13.Plant == "order" && recorded13.Words == "13; permission denied" && !recorded13.Reject
					&& !recorded13.FromFile && said13.Contains(@"""13; permission denied""") && said13.Contains("the User ID and password are fine") && said13.Contains("at " + Said(recorded13)));
				check("a Reject (template 75) answering a login is a refusal named as a Reject, with Rithmic's words; recorded, and another follower on that login does not send it again (rule 9)",
					saidRej.Contains("with a Reject (template 75)") && saidRej.Contains(@"""9; request rejected""")
					&& recordedRej is not null && recordedRej.Follower == "R-rej" && recordedRej.Plant == "order" && recordedRej.Words == "9; request rejected" && recordedRej.Reject
					&& saidRej2.Contains("already refused") && saidRej2.Contains("Reject (template 75)") && saidRej2.Contains("when \"R-rej\" logged in") && mock.LoginAttempts == tries + 2);
				// The actual answer is printed only when it lacks the expected wording, to show
				// what was said.
				if (!saidRej.Contains("Reject"))
					Console.WriteLine("        said: " + saidRej);
				// A missing or unreadable file counts as no lines.
				string[] savedLines = (Secrets.ReadProtectedText(refusalsTemp) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
				// An older bridge's line: three fields, no plant and no words.
				Secrets.WriteProtectedText(refusalsTemp, string.Join("\n", savedLines) + "\n" + DateTime.UtcNow.AddHours(-1).Ticks + "\t"
					+ RithmicSession.KeyOf("olduser", "Rithmic Test", "pw-old") + "\tR-old\n");
				// Forgetting and then loading again stands in for a bridge restart. Three refusals
				// must come back: two five-field lines and one three-field line.
				RithmicSession.ForgetRefusedForTest();
				int loaded = RithmicSession.LoadRefused();
				var back13 = RithmicSession.RefusalOf("mocknoapi2", "Rithmic Test", "pw-k13");
				var backRej = RithmicSession.RefusalOf("mockreject", "Rithmic Test", "pw-rej");
				check("refused-logins.bin keeps each refusal with Rithmic's answer, five fields a line, across a bridge restart; an older bridge's three-field line still loads and blocks",
					savedLines.Length == 2 && savedLines.All(l => l.Split('\t').Length == 5) && loaded == 3 && back13 == recorded13 with {FromFile = true} && backRej == recordedRej with {FromFile = true}
					&& RithmicSession.RefusalOf("olduser", "Rithmic Test", "pw-old") is {Follower: "R-old", Plant: "", Words: "", Reject: false, FromFile: true});
				// What a bridge reading only the first three fields of each line makes of them.
				var olderReading = new Dictionary<string, string>();
				foreach (string line in savedLines)
				{
					// TrimEnd('\r') and TryAdd keep the first line for a key. The reading keys on
					// the second field and keeps the follower from the third.
					string[] fields = line.TrimEnd('\r').Split('\t');
					if (fields.Length >= 3 && long.TryParse(fields[0], out _))
						olderReading.TryAdd(fields[1], fields[2]);
				}
				check("...and a bridge from before 13 Oct 2026 (a roll back), reading only the first three fields, still blocks each of those logins for its follower",
					olderReading.Count == 2 && olderReading.GetValueOrDefault(RithmicSession.KeyOf("mocknoapi2", "Rithmic Test", "pw-k13")) == "R-k13"
					&& olderReading.GetValueOrDefault(RithmicSession.KeyOf("mockreject", "Rithmic Test", "pw-rej")) == "R-rej");
				tries = mock.LoginAttempts;
				string saidAgain = await Attempt("R-k13b", "mocknoapi2", "pw-k13");
				string saidOld = await Attempt("R-old", "olduser", "pw-old");
				check("a refusal of an earlier bridge run is never said to be of this run: \"in an earlier bridge run\", with its time, follower and Rithmic's words; nothing sent",
					mock.LoginAttempts == tries && saidAgain.Contains("already refused") && saidAgain.Contains("in an earlier bridge run") && !saidAgain.Contains("this bridge run") && saidAgain.Contains("at " + Said(back13)) && saidAgain.Contains("when \"R-k13\" logged in") && saidAgain.Contains(@"""13; permission denied""")
					&& saidOld.Contains("already refused") && saidOld.Contains("in an earlier bridge run") && saidOld.Contains("were not kept") && !saidOld.Contains("this bridge run"));
				if (!saidAgain.Contains("earlier bridge run"))
					Console.WriteLine("        said: " + saidAgain);

				// A line dated after now is still remembered; a line past any
				// DateTime is skipped.
				var ahead = DateTime.UtcNow.AddHours(3);
				Secrets.WriteProtectedText(refusalsTemp, string.Join('\n',
					ahead.Ticks + "\t" + RithmicSession.KeyOf("clockuser", "Rithmic Test", "pw-clock") + "\tR-clock\torder\t13; permission denied", long.MaxValue + "\t"
					+ RithmicSession.KeyOf("junkuser", "Rithmic Test", "pw-junk") + "\tR-junk\torder\t13") + "\n");
				RithmicSession.ForgetRefusedForTest();
				int loadedAhead = RithmicSession.LoadRefused();
				// clockuser is given its real password, so any login that did get through would
				// not be refused. Only the unchanged attempt count and the wording show the block.
				mock.Users["clockuser"] = ["pw-clock"];
				tries = mock.LoginAttempts;
				string saidClock = await Attempt("R-clock", "clockuser", "pw-clock");
				// A time after now is given with its day, as "HH:mm on d MMM", not as "today".
				string when = ahead.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) + " on " + ahead.ToLocalTime().ToString("d MMM", CultureInfo.InvariantCulture);
				check("a refusal in refused-logins.bin dated after now (the PC's clock set back since) still blocks after a restart (rule 9), saying its date; nothing sent; a line past any date is skipped",
					loadedAhead == 1 && RithmicSession.IsRefused("clockuser", "Rithmic Test", "pw-clock") && !RithmicSession.IsRefused("junkuser", "Rithmic Test", "pw-junk") && mock.LoginAttempts == tries
					&& saidClock.Contains("already refused") && saidClock.Contains("at " + when + ", in an earlier bridge run"));
				if (!saidClock.Contains("already refused"))
					Console.WriteLine("        said: " + saidClock);
				// A password inside Rithmic's words is taken out before they are
				// kept, shown or logged.
				mock.RejectUsers["mockecho"] = ["9", "bad login request for mockecho with Ech0-Pw-4471"];
				ConcurrentQueue<string> echoLog = [];
				// The previous tap is kept and still called, so capturing the log here does not
				// cut off any other listener. The finally restores it even if an attempt throws.
				var tapEcho = Log.Tap;
				Log.Tap = line => { echoLog.Enqueue(line); tapEcho?.Invoke(line); };
				// This user's login answer echoes the password it was sent, as "7; invalid
				// password" followed by the password.
				mock.EchoPasswordUsers["mockecho2"] = true;
				string saidEcho, saidEchoSame;
				try
				{
					saidEcho = await Attempt("R-echo", "mockecho", "Ech0-Pw-4471");
					saidEchoSame = await Attempt("R-echo2", "mockecho2", "Ech0-Pw-4471");
				}
				finally
				{
					Log.Tap = tapEcho;
				}
				var savedEcho = RithmicSession.RefusalOf("mockecho", "Rithmic Test", "Ech0-Pw-4471"); var savedEcho2 = RithmicSession.RefusalOf("mockecho2", "Rithmic Test", "Ech0-Pw-4471");
				string written = Secrets.ReadProtectedText(refusalsTemp) ?? "";
				check("a password in Rithmic's words (a Reject or a login answer) is taken out before they are kept or shown: not in the answer (the follower's status and bridge.log line), the refusal, refused-logins.bin or the log",
					savedEcho is not null && savedEcho.Words == @"9; bad login request for mockecho with (the password)" && saidEcho.Contains(@"with (the password)") && savedEcho2 is not null && savedEcho2.Words == @"7; invalid password (the password)" && saidEchoSame.Contains(@"""7; invalid password (the password)""")
					&& !saidEcho.Contains("Ech0-Pw-4471") && !saidEchoSame.Contains("Ech0-Pw-4471") && !written.Contains("Ech0-Pw-4471") && written.Contains("(the password)")
					&& !echoLog.Any(l => l.Contains("Ech0-Pw-4471"))
					&& RithmicRefusal.Words(["13", "permission denied"], "permission") == @"13; (the password) denied"
					&& RithmicRefusal.Words(["13", "permission denied"], "per") == @"13; permission denied");
				if (savedEcho2 is null || savedEcho2.Words.Contains("Ech0-Pw-4471"))
					Console.WriteLine("        said: " + saidEcho + " | " + saidEchoSame);
			}
			finally
			{
				// Refusals and the file path are reset, and the mock users added in this block are
				// removed, so later checks start without them. A failed delete of the temporary
				// file is ignored.
				RithmicSession.ForgetRefusedForTest();
				RithmicSession.RefusedFile = "";
				mock.Users.TryRemove("clockuser", out _);
				mock.RejectUsers.TryRemove("mockecho", out _);
				mock.EchoPasswordUsers.TryRemove("mockecho2", out _);
				try { File.Delete(refusalsTemp); } catch { }
			}

			// One follower's login with this User ID and password on "Rithmic Test": what it
			// answers, its refusal or its status.
			async Task<string> Attempt(string follower, string user, string password)
			{
				var session = new RithmicSession(new FollowerConfig
					{ Name = follower, Broker = "rithmic", SystemName = "Rithmic Test", User = user }, bridge, () => password);
				try { await session.ConnectAsync(ct); return session.StatusNote; }
				catch (InvalidOperationException ex) { return ex.Message; }
				finally { await session.DisposeAsync(); }
			}
		}




		private static LeaderMessage Hello(bool armed, string leader = "Sim101") => new()
		{
			Type = "hello", App = "selftest", Session = "0123456789abcdef", Leader = leader, Armed = armed
		};
		private static LeaderMessage SnapEnd() => new() { Type = "snap_end" };
		private static LeaderMessage Armed(bool armed) => new() { Type = "armed", Armed = armed };
		// A position message as a leader connection would send it.
		private static LeaderMessage Leader(int signed, string root = "NQ") => new()
		{
			Type = "position", Ts = DateTime.UtcNow.ToString("o"), Account = "Sim101",
			Instrument = root + " 12-26", Root = root, Expiry = "2026-12",
			MarketPosition = signed > 0 ? "Long" : signed < 0 ? "Short" : "Flat", Qty = Math.Abs(signed)
		};

		// Polls a condition rather than racing a fixed sleep.
		private static async Task<bool> Until(Func<bool> condition, int timeoutMs = 3000)
		{
			var sw = Stopwatch.StartNew();
			while (sw.ElapsedMilliseconds < timeoutMs)
			{
				if (condition())
					return true;
				await Task.Delay(5);
			}
			// The condition is checked once more after the timeout, so one that turned true during
			// the last delay still counts.
			return condition();
		}

		// The standalone stand-in: serves a mock with one multi-account user,
		// prints its address and runs until standard input closes.
		public static async Task<int> StandInAsync()
		{
			await using var mock = new MockRithmic();
			mock.Users["mockmulti"] = ["mockpass"];
			mock.AccountsOf["mockmulti"] = ["ACC-A", "ACC-B", "ACC-C"];
			mock.Start();
			Console.WriteLine("STANDIN " + mock.Uri);
			// Flushing makes sure the script reading standard output gets the STANDIN line and
			// address before any input is read.
			Console.Out.Flush();
			try
			{
				await Task.Run(() =>
				{
					while (Console.In.ReadLine() != null)
					{
					}
				});
			}
			catch (Exception) { }
			return 0;
		}

		// A WebSocket stand-in for Rithmic's gateway.
		internal sealed partial class MockRithmic : IAsyncDisposable
		{
			private long loginCount;
			public volatile bool Silent, PnlUpdatesPaused, PnlDown, SnapshotFails, HideSystem;
			public int SystemQuestions;
			public volatile int SwallowReplies, IgnoreOrders;
			public volatile bool TerseFills;
			public int GatewayQuestions;
			public volatile string[]? UnknownUserWords;
			public volatile bool AcceptNoMore;
			public volatile bool SnapshotLeavesOut;
			public int RequestsWithoutAccount;
			public volatile bool SnapshotRowsWithoutAccount, LiveRowsWithoutAccount;
			public volatile bool OrderNewsWithoutAccount;
			public volatile int SessionCap;
			public int SessionsPushedOut;
			public int PnlSnapshots;
			public int LoginAttempts;
			public volatile int SnapshotDelayMs;
			public volatile int PnlLoginDelayMs;
			// How often a gateway login has come in, by its login.
			public int AttemptsOf(string user) => AttemptsByUser.GetValueOrDefault(user);
			// How many logins of this user on an infrastructure came in so far.
			public int LoginsOf(string user, int infra) { lock (LoginLog) return LoginLog.Count(l => l.User == user && l.Infra == infra); }
			public int OrderSubscriptionsOf(string account) => OrderSubscriptions.GetValueOrDefault(account);

			public void Start()
			{
				// HttpListener cannot be given port 0, so a TcpListener bound to port 0 borrows a
				// free loopback port and releases it before the HttpListener prefix claims that
				// same number.
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				listener.Prefixes.Add($"http://localhost:{port}/");
				listener.Start();
				Uri = $"ws://localhost:{port}/";
				Task.Run(AcceptLoopAsync);
			}

			private async Task AcceptLoopAsync()
			{
				while (!life.IsCancellationRequested)
				{
					HttpListenerContext context;
					// GetContextAsync throws once the listener is stopped or closed, and that ends
					// the accept loop.
					try { context = await listener.GetContextAsync(); }
					catch { break; }
					// With AcceptNoMore set, new WebSocket requests get a plain 400 and no socket.
					// Connections already open keep being served.
					if (context.Request.IsWebSocketRequest && AcceptNoMore)
					{
						context.Response.StatusCode = 400;      // refuse further connections outright
						context.Response.Close();
					}
					else if (context.Request.IsWebSocketRequest)
					{
						// Each connection is served on its own task, so a slow or stuck connection
						// never holds up the accept loop.
						_ = Task.Run(async () =>
						{
							try
							{
								var wsc = await context.AcceptWebSocketAsync(null);
								var conn = new Conn { Ws = wsc.WebSocket };
								conns[conn] = true;
								await ServeAsync(conn);
							}
							catch { }
						});
					}
					else
					{
						context.Response.StatusCode = 400;
						context.Response.Close();
					}
				}
			}

			private async Task ServeAsync(Conn c)
			{
				var buffer = new byte[64 * 1024];
				using var assembled = new MemoryStream();
				try
				{
					// Reading goes on in CloseSent as well, so the client's closing frame can
					// still arrive after this side has closed its output.
					while (c.Ws.State is WebSocketState.Open or WebSocketState.CloseSent)
					{
						// A message may come in several frames. The buffer is emptied before each
						// message, and frames are appended until EndOfMessage, so HandleAsync
						// always gets one whole message.
						assembled.SetLength(0);
						WebSocketReceiveResult result;
						do
						{
							result = await c.Ws.ReceiveAsync(new ArraySegment<byte>(buffer), life.Token);
							if (result.MessageType == WebSocketMessageType.Close)
							{
								// The client's Close is answered with a normal closure before
								// serving ends. Any failure in that reply is ignored.
								try { await c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
								return;
							}
							assembled.Write(buffer, 0, result.Count);
						} while (!result.EndOfMessage);
						await HandleAsync(c, assembled.ToArray());
					}
				}
				catch { }
				finally
				{
					// Leaving for any reason, including cancellation of life or an exception in
					// HandleAsync, takes the connection out of conns and aborts the socket.
					conns.TryRemove(c, out _);
					try { c.Ws.Abort(); } catch { }
				}
			}

			private async Task SendAsync(Conn c, IMessage m)
			{
				// A WebSocket allows only one send in progress at a time, so every reply to a
				// connection passes through its Gate. Replies sent from several tasks therefore go
				// out one after another.
				await c.Gate.WaitAsync();
				try
				{
					// A reply to a connection that is no longer Open is dropped without an error,
					// as is any failed send.
					if (c.Ws.State == WebSocketState.Open)
						await c.Ws.SendAsync(new ArraySegment<byte>(m.ToByteArray()), WebSocketMessageType.Binary, true, CancellationToken.None);
				}
				catch { }
				finally { c.Gate.Release(); }
			}
		}

		internal static bool IsBuy(Rti.RequestNewOrder o, int qty) => o.TransactionType == Rti.RequestNewOrder.Types.TransactionType.Buy && o.Quantity == qty;
		internal static bool IsSell(Rti.RequestNewOrder o, int qty) => o.TransactionType == Rti.RequestNewOrder.Types.TransactionType.Sell && o.Quantity == qty;

		// A local time's UTC ticks, as a refusal keeps them.
		internal static long Ticks(DateTime local) => local.ToUniversalTime().Ticks;

		// When a refusal was recorded, as local HH:mm; "(none)" for none.
		internal static string Said(Refusal? r) => r is null ? "(none)" : new DateTime(r.AtTicks, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
	}
}
