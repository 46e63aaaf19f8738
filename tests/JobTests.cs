/*
 * Drives the main window end to end through a Rig. Each test writes device files and prefs into
 * the rig's folder, opens the window on its own UI thread, then polls the state label or the
 * manager's log messages until an expected text appears or a timeout passes. Counts of log
 * messages that contain a command show which adb commands ran and how often. xUnit builds one
 * instance of this class per test, so every test gets its own rig and folder, and Dispose tears it
 * down.
 */
namespace SydeDex.Tests
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// The program's jobs through the main window, with stubs/adb as tools/adb.exe. The stand-in
    /// reads its device folder from the environment, so the tests run one at a time.
    /// </summary>
    public class JobTests : IDisposable
    {
        private Rig rig = new Rig();
        /// <summary>
        /// The label text once a device is reached through the local forward, e.g. 已连接:
        /// localhost:18080.
        /// </summary>
        private static string Forwarded = "已连接: localhost:" + Program.Default_Port;

        public void Dispose()
        {
            // Runs after every test, closing the window first if it is still open.
            rig.Dispose();
        }

        /// <summary>A device SN1 whose svr_ip is localhost:P, with its server answering on P.</summary>
        private int ConnectThroughForward()
        {
            // The port is free when picked; Serve then binds it, so svr_ip names a localhost
            // server on that port.
            int port = Rig.FreePort();
            rig.Prefs("SN1", "localhost:" + port);
            rig.Serve("127.0.0.1:" + port);
            rig.Plug("SN1\tdevice");
            rig.Open();
            // Passing rig.State as the message makes a timeout report the label's last text.
            Assert.True(Rig.Wait(() => rig.State == Forwarded, 30), rig.State);
            // Returned so a caller can give another serial the same svr_ip.
            return port;
        }

        [Fact]
        public void StartKillsServerThenPollsDevices()
        {
            rig.Open();
            // Six devices polls show the worker keeps polling after startup rather than polling
            // once.
            Assert.True(Rig.Wait(() => rig.Count(" devices") >= 6, 15));
            // The first message must be the kill-server run, so adb is reset before any poll.
            Assert.EndsWith(" kill-server", rig.Messages[0]);
            // Log messages must also reach the LogBox, which is read on the UI thread.
            Assert.Contains("kill-server", rig.OnUi(() => rig.Form.LogBox.Text));
            // A second Run while the worker polls restarts it; off the UI thread, as Load runs it.
            Task.Run(() => rig.Form.Manager.Run()).Wait();
            // Polls counted after the second Run returns; a later increase proves polling resumed.
            int polls = rig.Count(" devices");
            Assert.True(Rig.Wait(() => rig.Count(" devices") > polls, 15));
        }

        [Fact]
        public void ConnectsThroughForward()
        {
            ConnectThroughForward();
            Assert.Equal(1, rig.Count("shell \"su 0 toybox date "));
            // The device's clock file holds the time that was set, in yyyyMMdd.HHmmss form; it
            // must lie within one minute before now.
            DateTime clock = DateTime.ParseExact(File.ReadAllText(Path.Combine(rig.Root, "SN1", "clock")).Trim(), "yyyyMMdd.HHmmss", CultureInfo.InvariantCulture);
            Assert.InRange((DateTime.Now - clock).TotalMinutes, 0, 1);
            Assert.Equal(1, rig.Count(string.Format("forward tcp:{0} tcp:", Program.Default_Port)));
        }

        [Fact]
        public void PortThatIsNoNumberIsReported()
        {
            rig.Prefs("SN1", "localhost:port");
            rig.Plug("SN1\tdevice");
            rig.Open();
            Assert.True(Rig.Wait(() => rig.State.StartsWith("连接检测已停止: "), 15), rig.State);
        }

        [Fact]
        public void ConnectsDirectlyToNonLoopbackHost()
        {
            // The label must show this host unchanged, and no forward command may run at all.
            string host = "127.0.0.2:" + Rig.FreePort();
            rig.Prefs("SN1", host);
            rig.Serve(host);
            rig.Plug("SN1\tdevice");
            rig.Open();
            Assert.True(Rig.Wait(() => rig.State == "已连接: " + host, 30), rig.State);
            Assert.Equal(0, rig.Count(" forward "));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FallsBackTo8080(bool prefsWithoutSvrIp)
        {
            // With true the prefs file exists without svr_ip; with false no prefs file is written;
            // both cases must forward to device port 8080.
            if (prefsWithoutSvrIp) { rig.Prefs("SN1", null); }
            rig.Serve("127.0.0.1:8080");
            rig.Plug("SN1\tdevice");
            rig.Open();
            Assert.True(Rig.Wait(() => rig.State == Forwarded, 30), rig.State);
            Assert.Equal(1, rig.Count(string.Format("forward tcp:{0} tcp:8080", Program.Default_Port)));
        }

        [Fact]
        public void RetriesUntilServerAnswers()
        {
            int port = Rig.FreePort();
            rig.Prefs("SN1", "localhost:" + port);
            rig.Plug("SN1\tdevice");
            rig.Open();
            // Four probes while nothing listens show the connection check retries.
            Assert.True(Rig.Wait(() => rig.Count("[RUN]TestServerRunning") >= 4, 30));
            string[] probes = rig.Messages.SkipWhile(m => !m.StartsWith("[RUN]TestServerRunning")).Take(6).ToArray();
            // Entries 1, 3 and 5 are the probes' outputs, each a non-empty [OUT] line other than
            // [OUT]Done.
            Assert.All(probes.Where((m, i) => i % 2 == 1), m => Assert.True(m.StartsWith("[OUT]") && m.Length > 5 && m != "[OUT]Done.", m));
            Assert.DoesNotContain("已连接", rig.State);
            // Starting the server later must let a following retry connect.
            rig.Serve("127.0.0.1:" + port);
            Assert.True(Rig.Wait(() => rig.State == Forwarded, 30), rig.State);
        }

        [Fact]
        public void UnplugAndPlugIn()
        {
            ConnectThroughForward();
            rig.Plug();
            Assert.True(Rig.Wait(() => rig.State == "未连接", 40), rig.State);
            rig.Plug("SN1\tdevice");
            Assert.True(Rig.Wait(() => rig.State == Forwarded, 30), rig.State);
        }

        [Fact]
        public void AnotherSerialReconnects()
        {
            rig.Prefs("SN2", "localhost:" + ConnectThroughForward());
            rig.Plug("SN2\tdevice");
            // Replacing SN1 with SN2 must first drop the connection, then reconnect through SN2.
            Assert.True(Rig.Wait(() => rig.State == "未连接", 40), rig.State);
            Assert.True(Rig.Wait(() => rig.State == Forwarded, 30), rig.State);
            Assert.Equal(1, rig.Count("-s \"SN2\" forward"));
        }

        [Fact]
        public void TipOncePerChangeAndOfflineRestartsAdb()
        {
            rig.Open();
            Assert.True(Rig.Wait(() => rig.State.StartsWith("未检测到设备"), 15), rig.State);
            rig.Plug("SN1\toffline");
            Assert.True(Rig.Wait(() => rig.State.StartsWith("设备已离线"), 15), rig.State);
            int resets = rig.Count(" kill-server");
            // More than one further kill-server while offline shows adb is restarted repeatedly.
            Assert.True(Rig.Wait(() => rig.Count(" kill-server") > resets + 1, 15));
            rig.Plug();
            Assert.True(Rig.Wait(() => rig.State.StartsWith("未检测到设备"), 15), rig.State);
            // Two no-device tips, one per change into that state, and one offline tip despite
            // repeated resets.
            Assert.Equal(2, rig.Count("未检测到设备"));
            Assert.Equal(1, rig.Count("设备已离线"));
        }

        [Fact]
        public void ResetDisconnectsAndReconnectsAtOnce()
        {
            ConnectThroughForward();
            int resets = rig.Count(" kill-server");
            // OnUi waits until the click handler has run; the returned label text is unused.
            rig.OnUi(() => { rig.Form.ResetButton.PerformClick(); return rig.Form.StateLabel.Text; });
            // Checked right after the click, so the reset's kill-server must be logged before the
            // click returns.
            Assert.Equal(resets + 1, rig.Count(" kill-server"));
            Assert.True(Rig.Wait(() => rig.State == "未连接", 5), rig.State);
            Assert.True(Rig.Wait(() => rig.State == Forwarded, 15), rig.State);
        }

        [Fact]
        public void CloseStopsThePoller()
        {
            rig.Open();
            Assert.True(Rig.Wait(() => rig.Count(" devices") > 0, 15));
            Assert.True(rig.Close());
        }

        [Fact]
        public void LogShowsEveryRunWithItsOutputInOrder()
        {
            ConnectThroughForward();
            // Messages up to and including the first [OUT]Done. form the run/output pairs of the
            // connection.
            string[] log = rig.Messages.TakeWhile(m => m != "[OUT]Done.").Concat(new[] { "[OUT]Done." }).ToArray();
            for (int i = 0; i < log.Length; i += 2)
            {
                Assert.StartsWith("[RUN]", log[i]);
                Assert.StartsWith("[OUT]", log[i + 1]);
            }
            string[] steps = { " kill-server", " devices", "toybox date", "toolbox date -s", "shared_prefs/njfterm.xml", " forward ", "TestServerRunning" };
            // Ordering the steps by first log index must leave them unchanged; a step never logged
            // gets index -1 and would move to the front, failing the test.
            Assert.Equal(steps, steps.OrderBy(s => Array.FindIndex(log, m => m.Contains(s))));
            // The LogBox must begin with the same lines joined by newlines.
            Assert.StartsWith(string.Join(Environment.NewLine, log), rig.OnUi(() => rig.Form.LogBox.Text));
        }

        [Fact]
        public void ForwardsPort80WhenLoopbackHostHasNoPort()
        {
            rig.Prefs("SN1", "localhost");
            rig.Plug("SN1\tdevice");
            rig.Open();
            Assert.True(Rig.Wait(() => rig.Count(string.Format("forward tcp:{0} tcp:80", Program.Default_Port)) > 0, 15));
        }

        [Fact]
        public void HttpRequestSucceedsOnlyOnSuccessStatus()
        {
            int port = Rig.FreePort();
            string err = "";
            Assert.False(Program.doHttpRequest("http://127.0.0.1:" + port + "/listfiles.php", ref err));
            Assert.NotEmpty(err);
            rig.Serve("127.0.0.1:" + port);
            Assert.True(Program.doHttpRequest("http://127.0.0.1:" + port + "/listfiles.php?path=", ref err));
            // The rig's server answers 404 here, and the error message must carry that status.
            Assert.False(Program.doHttpRequest("http://127.0.0.1:" + port + "/missing", ref err));
            Assert.Contains("404", err);
        }
    }
}
