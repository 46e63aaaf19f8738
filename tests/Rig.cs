/*
 * Builds the world the main window runs in: a fresh temp folder named by ADB_STUB_DEVICES, holding
 * a devices file and per-serial prefs, a minimal HTTP listener for the device's server, and
 * MainForm on its own STA thread with a message loop. Open must come before State, OnUi or Close,
 * since they use Form. The manager's log messages are collected under a lock from whatever thread
 * raises them, while label reads go through Invoke to the UI thread.
 */
namespace SydeDex.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// A device folder for stubs/adb, the device's web server, and the main window on its own UI
    /// thread, as Program.Main would run it.
    /// </summary>
    class Rig : IDisposable
    {
        /// <summary>
        /// A unique folder per rig, deleted with its contents in Dispose.
        /// </summary>
        public string Root = Path.Combine(Path.GetTempPath(), "sydedex-" + Guid.NewGuid().ToString("N"));
        public MainForm Form;
        /// <summary>
        /// Written from the manager's threads and read from the test thread, so every access locks
        /// the list.
        /// </summary>
        private List<string> _Log = new List<string>();
        private TcpListener _Server;
        private Thread _Ui;

        public Rig()
        {
            Directory.CreateDirectory(Root);
            // The variable is process-wide, so the newest rig's folder applies to the whole
            // process.
            Environment.SetEnvironmentVariable("ADB_STUB_DEVICES", Root);
        }

        /// <summary>Lines for the devices file, e.g. "SN1\tdevice"; none unplugs all.</summary>
        public void Plug(params string[] lines)
        {
            foreach (string line in lines)
            {
                // Each serial gets its folder, e.g. SN1 from "SN1\tdevice".
                Directory.CreateDirectory(Path.Combine(Root, line.Split('\t')[0]));
            }
            // With no lines the file holds only a newline, which lists no device.
            File.WriteAllText(Path.Combine(Root, "devices"), string.Join("\n", lines) + "\n");
        }

        /// <summary>Writes the terminal prefs of serial, with the svr_ip line when svrIp isn't null.</summary>
        public void Prefs(string serial, string svrIp)
        {
            string dir = Path.Combine(Root, serial, "data/data/cyrevo.terminal/shared_prefs");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "njfterm.xml"), "<map>\n" + (svrIp == null ? "" : "    <string name=\"svr_ip\">" + svrIp + "</string>\n") + "</map>\n");
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint; stopping
            // releases it for the caller.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The terminal's server on ip:port: 200 for /listfiles.php, 404 for the rest.</summary>
        public void Serve(string host)
        {
            int colon = host.LastIndexOf(':');
            _Server = new TcpListener(IPAddress.Parse(host.Substring(0, colon)), int.Parse(host.Substring(colon + 1)));
            _Server.Start();
            new Thread(() =>
            {
                // Stop in Dispose makes AcceptTcpClient throw, which ends the loop through the
                // empty catch.
                try
                {
                    for (;;)
                    {
                        using (TcpClient c = _Server.AcceptTcpClient())
                        {
                            StreamReader request = new StreamReader(c.GetStream());
                            // The path is the request line's second field, e.g.
                            // /listfiles.php?path= from GET /listfiles.php?path= HTTP/1.1.
                            string path = request.ReadLine().Split(' ')[1];
                            // Headers are skipped up to the blank line before answering.
                            while (request.ReadLine() != "")
                            {
                            }
                            byte[] answer = Encoding.ASCII.GetBytes(path.StartsWith("/listfiles.php") ? "HTTP/1.0 200 OK\r\n\r\n" : "HTTP/1.0 404 Not Found\r\n\r\n");
                            c.GetStream().Write(answer, 0, answer.Length);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Open()
        {
            // Set once the form is shown, so Open returns with Form assigned; it waits at most 20
            // seconds.
            ManualResetEvent shown = new ManualResetEvent(false);
            _Ui = new Thread(() =>
            {
                Form = new MainForm();
                // Subscribed before Application.Run, so messages from the worker started on Load
                // are caught.
                Form.Manager.LogMessage += (sender, e) => { lock (_Log) { _Log.Add(e.Message); } };
                Form.Shown += (sender, e) => shown.Set();
                Application.Run(Form);
            });
            // Windows Forms needs a single-threaded apartment.
            _Ui.SetApartmentState(ApartmentState.STA);
            _Ui.Start();
            shown.WaitOne(20000);
        }

        public T OnUi<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        public string State
        {
            get { return OnUi(() => Form.StateLabel.Text); }
        }

        /// <summary>The manager's log messages so far, in order.</summary>
        public string[] Messages
        {
            // Returns a copy, so callers can enumerate while the manager keeps logging.
            get { lock (_Log) { return _Log.ToArray(); } }
        }

        public int Count(string part)
        {
            return Messages.Count(m => m.Contains(part));
        }

        /// <summary>
        /// Checks done first, then every 100 ms; returns false once the deadline passes with done
        /// still false.
        /// </summary>
        public static bool Wait(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end) { return false; }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Closes the window; true when the UI thread ends and the poller goes quiet.</summary>
        public bool Close()
        {
            // Close must run on the UI thread; FormClosing then calls Manager.Stop.
            Form.BeginInvoke((Action)Form.Close);
            bool ended = _Ui.Join(10000);
            int seen = -1;
            // Quiet means the message count stayed the same over a 3-second sleep; the first check
            // only records the count, so this takes at least two checks.
            return ended && Wait(() =>
            {
                int now = Count("");
                if (now == seen) { return true; }
                seen = now;
                Thread.Sleep(3000);
                return false;
            }, 20);
        }

        public void Dispose()
        {
            // A test that already closed the window skips a second Close.
            if (_Ui != null && _Ui.IsAlive) { Close(); }
            if (_Server != null) { _Server.Stop(); }
            Directory.Delete(Root, true);
        }
    }
}
