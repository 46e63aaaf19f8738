/*
 * Watches for an Android device through the bundled adb tool and reports when a server reachable
 * through it responds. Run kills any adb server and starts a BackgroundWorker whose DoWork loop
 * polls `adb devices`. When a device appears, the loop syncs the device clock, reads the
 * configured server host from the device, forwards a local port if that host is on the device
 * itself, and probes the host over HTTP. Connected and Disconnected follow the state kept in
 * IsConnected, and each adb command and its output go out through LogMessage. Stop cancels the
 * loop and blocks until the worker has finished, which Run relies on before restarting it.
 */
namespace SydeDex
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows.Forms;
    using System.Threading;

    /// <summary>
    /// Polls adb from a BackgroundWorker. Events are raised on that worker thread (the error log on
    /// the one that ends it), so UI handlers must marshal back to the form.
    /// </summary>
    class ConnectionManager
    {

        public delegate void ConnectedEventHandler(object sender, ConnectedArgs e);
        public delegate void DisconnectedEventHandler(object sender, EventArgs e);
        public delegate void LogMessageEventHandler(object sender, LogMessageEventArgs e);

        public event ConnectedEventHandler Connected;
        public event DisconnectedEventHandler Disconnected;
        public event LogMessageEventHandler LogMessage;

        /// <summary>
        /// Created on the first Run and reused afterwards, so its DoWork and RunWorkerCompleted
        /// handlers are attached only once.
        /// </summary>
        private BackgroundWorker _WorkThread;
        /// <summary>
        /// Signalled by OnWorkCompleted each time the worker ends, and waited on by Stop; being
        /// auto-reset, each Set releases a single wait.
        /// </summary>
        private AutoResetEvent _WorkThreadStopped = new AutoResetEvent(false);

        /// <summary>
        /// Set by OnConnected and cleared by OnDisconnected; DoWork reads it to choose between the
        /// connect and disconnect paths and to size its wait.
        /// </summary>
        public bool IsConnected = false;

        public ConnectionManager()
        {
        }

        /// <summary>
        /// Restarts polling from a clean state; the previous run must be finished first, because
        /// RunWorkerAsync throws on a BackgroundWorker that is still busy.
        /// </summary>
        public void Run()
        {
            Stop();
            // Kills the adb server before the new loop starts; passing false keeps this from
            // raising Disconnected or clearing IsConnected.
            AdbReset(false);
            if (_WorkThread == null)
            {
                _WorkThread = new BackgroundWorker { WorkerSupportsCancellation = true };
                _WorkThread.DoWork += DoWork;
                _WorkThread.RunWorkerCompleted += OnWorkCompleted;
            }
            _WorkThread.RunWorkerAsync();
        }

        public void Stop()
        {
            // Nothing to stop if Run has never created the worker.
            if (_WorkThread == null) { return; }
            if (_WorkThread.IsBusy)
            {
                _WorkThread.CancelAsync();
            }
            // Waits for OnWorkCompleted, so Run can start the worker again. The worker clears
            // IsBusy before that, so a signal left from an earlier end only repeats the check.
            while (_WorkThread.IsBusy)
            {
                _WorkThreadStopped.WaitOne();
            }
        }

        /// <summary>
        /// IsConnected is set before the event is raised, so handlers already see the connected
        /// state.
        /// </summary>
        protected virtual void OnConnected(string host)
        {
            IsConnected = true;
            if (Connected != null)
            {
                Connected(this, new ConnectedArgs(host));
            }
        }

        /// <summary>
        /// Reached from AdbReset(true) as well as from the polling loop.
        /// </summary>
        protected virtual void OnDisconnected()
        {
            IsConnected = false;
            if (Disconnected != null)
            {
                Disconnected(this, new EventArgs());
            }
        }

        /// <summary>
        /// Calls such as OnLogMessage(text, false) bind here rather than to the params overload,
        /// because bool matches exactly; they produce a non-warning message with debug left true.
        /// </summary>
        protected virtual void OnLogMessage(string message, bool warning = false, bool debug = true)
        {
            if (LogMessage != null)
            {
                LogMessage(this, new LogMessageEventArgs(message, warning, debug));
            }
        }

        /// <summary>
        /// Formats the text with string.Format and keeps the constructor defaults: not a warning,
        /// marked debug.
        /// </summary>
        protected virtual void OnLogMessage(string format, params object[] values)
        {
            if (LogMessage != null)
            {
                LogMessage(this, new LogMessageEventArgs(string.Format(format, values)));
            }
        }

        private void OnWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A non-null Error means DoWork threw; its message is logged as a warning.
            if (e.Error != null)
            {
                OnLogMessage(string.Format("连接检测已停止: {0}", e.Error.Message), true);
            }
            // Runs after cancellation and after errors alike, so Stop is always released.
            _WorkThreadStopped.Set();
        }

        /// <summary>
        /// Only the worker's cancellation flag ends this loop normally; last_dev_sn holds the
        /// previous pass's result so changes between passes can be detected.
        /// </summary>
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            // Starts as empty rather than null, so a first pass that finds no device (null) counts
            // as a change and logs the warning once.
            string last_dev_sn = "";
            for (;;)
            {
                if (worker.CancellationPending == true)
                {
                    e.Cancel = true;
                    break;
                }

                // Yields a serial, the text "offline", or null when no device was found.
                string dev_sn = GetAndroidInterface();
                if (dev_sn != null && dev_sn != "offline")
                {
                    // The connect sequence runs only while not connected; if the probe fails,
                    // IsConnected stays false and the whole sequence repeats on the next pass.
                    if (IsConnected == false)
                    {
                        // Its output only goes to the log and does not decide whether the
                        // connection proceeds.
                        SetAndroidTime(dev_sn);

                        string host = ReadServerHost(dev_sn);
                        if (host.StartsWith("localhost") || host.StartsWith("127.0.0.1"))
                        {
                            // server running in android.use adb forward
                            host = ForwardHost(dev_sn, host, Program.Default_Port);
                        } 

                        // Up to 3 HTTP attempts, each preceded by a 500 ms pause.
                        if (TestServerRunning(host, 3))
                        {
                            OnConnected(host);
                        }
                    }
                    else
                    {
                        // A different serial while connected raises Disconnected; the next pass
                        // then runs the connect sequence for the new device.
                        if (last_dev_sn != dev_sn)
                        {
                            // dev found, but serial number change
                            OnDisconnected();
                        }
                    }
                }
                else 
                {
                    // With no device or an offline one, a connected state is dropped; otherwise
                    // the warning is logged only when the result differs from the previous pass,
                    // so a device that stays absent is reported once.
                    if (IsConnected == true)
                    {
                        OnDisconnected();
                    }
                    else 
                    {
                        if (last_dev_sn != dev_sn)
                        {
                            OnLogMessage(string.Format("{0}\n{0},您可能需要重新拔插NJF-501A的电缆.", dev_sn == "offline" ? "设备已离线" : "未检测到设备"), true);
                        }
                    }
                }
                last_dev_sn = dev_sn;

                // Connected: up to 30 one-second sleeps plus the final one, about 31 s between
                // checks. Not connected: the inner loop breaks after its first sleep, giving about
                // 2 s. Cancellation is checked before every sleep.
                int count = IsConnected ? 30 : 1;
                while (count-- > 0)
                {
                    if (worker.CancellationPending == true)
                    {
                        e.Cancel = true;
                        return;
                    }

                    Thread.Sleep(1000);
                    // Ends the long wait early if IsConnected is cleared elsewhere, for example
                    // through AdbReset(true).
                    if (IsConnected == false)
                    {
                        break;
                    }
                }

                Thread.Sleep(1000);
            }
        }

        private bool TestServerRunning(string host, int tryCount)
        {
            string err = "";
            string request_url = string.Format("http://{0}/listfiles.php?path=", host);


            while (tryCount > 0)
            {
                // The pause comes before each attempt, so even an immediate success takes at least
                // 500 ms.
                Thread.Sleep(500);
                OnLogMessage("[RUN]TestServerRunning...", false);

                if (Program.doHttpRequest(request_url, ref err))
                {
                    OnLogMessage("[OUT]Done.", false);
                    return true;
                }
                else {
                    OnLogMessage(string.Format("[OUT]{0}", err), false);
                }
                tryCount--;
            }

            return false;
        }

        /// <summary>
        /// Sets the device clock to the PC's local time through su by issuing date twice, once
        /// through toybox and once through toolbox, each with its own time format; both commands
        /// always run.
        /// </summary>
        private void SetAndroidTime(string dev_serial)
        {
            Process adbProcess = new Process();

            {
                adbProcess.StartInfo.FileName = string.Format("{0}\\tools\\adb.exe", Application.StartupPath);

                // The toybox form takes month, day, hour, minute and year, then the seconds after
                // a dot.
                adbProcess.StartInfo.Arguments = string.Format(" -s \"{0}\" shell \"su 0 toybox date {1}\"", dev_serial, DateTime.Now.ToString("MMddHHmmyyyy.ss"));
                OnLogMessage(string.Format("[RUN]{0} {1}", adbProcess.StartInfo.FileName, adbProcess.StartInfo.Arguments), false);

                adbProcess.StartInfo.UseShellExecute = false;
                adbProcess.StartInfo.CreateNoWindow = true;
                adbProcess.StartInfo.RedirectStandardOutput = true;

                adbProcess.Start();

                string output = adbProcess.StandardOutput.ReadToEnd();
                OnLogMessage(string.Format("[OUT]{0}", output), false);

                adbProcess.Close();
            }
            
            adbProcess = new Process();
            {
                adbProcess.StartInfo.FileName = string.Format("{0}\\tools\\adb.exe", Application.StartupPath);

                // The toolbox -s form takes year, month and day, a dot, then hour, minute and
                // second.
                adbProcess.StartInfo.Arguments = string.Format(" -s \"{0}\" shell \"su 0 toolbox date -s {1}\"", dev_serial, DateTime.Now.ToString("yyyyMMdd.HHmmss"));
                OnLogMessage(string.Format("[RUN]{0} {1}", adbProcess.StartInfo.FileName, adbProcess.StartInfo.Arguments), false);

                adbProcess.StartInfo.UseShellExecute = false;
                adbProcess.StartInfo.CreateNoWindow = true;
                adbProcess.StartInfo.RedirectStandardOutput = true;

                adbProcess.Start();

                string output = adbProcess.StandardOutput.ReadToEnd();
                OnLogMessage(string.Format("[OUT]{0}", output), false);

                adbProcess.Close();
            }
        }

        /// <summary>
        /// Turns a host on the device's loopback into one on the PC: the port after the colon (80
        /// if there is none) is forwarded from local_port, and "localhost:" plus local_port is
        /// returned. Any other host comes back unchanged.
        /// </summary>
        private string ForwardHost(string dev_serial, string host, int local_port)
        {
            int remote_port = 80;
            if (host.IndexOf("localhost") == 0 || host.IndexOf("127.0.0.1") == 0)
            {
                if (host.IndexOf(":") > 0)
                {
                    remote_port = int.Parse(host.Substring(host.IndexOf(":")+1));
                }

                Process adbProcess = new Process();
                adbProcess.StartInfo.FileName = string.Format("{0}\\tools\\adb.exe", Application.StartupPath);

                adbProcess.StartInfo.Arguments = string.Format(" -s \"{0}\" forward tcp:{1} tcp:{2}", dev_serial, local_port, remote_port);
                OnLogMessage(string.Format("[RUN]{0} {1}", adbProcess.StartInfo.FileName, adbProcess.StartInfo.Arguments), false);

                adbProcess.StartInfo.UseShellExecute = false;
                adbProcess.StartInfo.CreateNoWindow = true;
                adbProcess.StartInfo.RedirectStandardOutput = true;

                adbProcess.Start();

                string output = adbProcess.StandardOutput.ReadToEnd();
                OnLogMessage(string.Format("[OUT]{0}", output), false);

                adbProcess.Close();

                return string.Format("localhost:{0}", local_port);
            }
            return host;
        }

        private string ReadServerHost(string dev_serial)
        {
            string host = "127.0.0.1:8080";
            Process adbProcess = new Process();

            {
                adbProcess.StartInfo.FileName = string.Format("{0}\\tools\\adb.exe", Application.StartupPath);

                adbProcess.StartInfo.Arguments = string.Format(" -s \"{0}\" shell \"cat data/data/cyrevo.terminal/shared_prefs/njfterm.xml\"", dev_serial);
                OnLogMessage(string.Format("[RUN]{0} {1}", adbProcess.StartInfo.FileName, adbProcess.StartInfo.Arguments), false);

                adbProcess.StartInfo.UseShellExecute = false;
                adbProcess.StartInfo.CreateNoWindow = true;
                adbProcess.StartInfo.RedirectStandardOutput = true;

                adbProcess.Start();

                string output = adbProcess.StandardOutput.ReadToEnd();
                OnLogMessage(string.Format("[OUT]{0}", output), false);

                foreach (string l in output.Split('\n'))
                {
                    string line = l.Trim();
                    if (line.StartsWith("<string name=\"svr_ip\">"))
                    {
                        host = line.Substring(22, line.IndexOf("</string>") - 22);
                        break;
                    }
                }

                adbProcess.Close();
            }
            return host;
        }

        /// <summary>
        /// Runs `adb devices` up to tryCount times, 500 ms apart, stopping at the first attempt
        /// that finds an online device; returns null without running adb if tryCount is 0 or less.
        /// </summary>
        public string GetAndroidInterface(int tryCount = 3)
        {
            string dev_sn = null;
            bool offline = false;

            while (tryCount > 0)
            {
                Process adbProcess = new Process();
                adbProcess.StartInfo.FileName = string.Format("{0}\\tools\\adb.exe", Application.StartupPath);
                adbProcess.StartInfo.Arguments = " devices";
                OnLogMessage(string.Format("[RUN]{0} {1}", adbProcess.StartInfo.FileName, adbProcess.StartInfo.Arguments), false);

                adbProcess.StartInfo.UseShellExecute = false;
                adbProcess.StartInfo.CreateNoWindow = true;
                adbProcess.StartInfo.RedirectStandardOutput = true;

                adbProcess.Start();

                string output = adbProcess.StandardOutput.ReadToEnd();
                OnLogMessage(string.Format("[OUT]{0}", output), false);

                string[] lines = output.Split('\n');

                // Reset on every attempt so that only the latest adb output decides the result.
                offline = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    // The "List of devices attached" header does not end in "device", so only
                    // device lines match. Removing the six characters of "device" and trimming
                    // leaves the serial: "emulator-5554\tdevice" gives "emulator-5554". The first
                    // such line wins.
                    if (line.EndsWith("device")) 
                    {
                        dev_sn = line.Substring(0, line.Length - 6).Trim();
                        offline = false;
                        break;
                    }
                    else if (line.EndsWith("offline"))
                    {
                        // An offline line seen before any online device marks the attempt offline;
                        // a later online line clears the mark.
                        offline = true;
                    }
                }

                adbProcess.Close();

                // Kills the adb server before the next attempt, so the next `adb devices` call
                // starts with a fresh server.
                if (offline) { AdbReset(false); }

                if (dev_sn != null && offline == false)
                {
                    break;
                }

                tryCount--;
                Thread.Sleep(500);
            }

            // "offline" is returned only when the last attempt saw an offline device and no online
            // one; otherwise the serial, or null if every attempt failed.
            return offline ? "offline" : dev_sn;
        }

        /// <summary>
        /// Kills the adb server; with the default true it also clears IsConnected and raises
        /// Disconnected.
        /// </summary>
        public void AdbReset(bool setConnectFlag = true)
        {
            Process adbProcess = new Process();
            adbProcess.StartInfo.FileName = string.Format("{0}\\tools\\adb.exe", Application.StartupPath);

            adbProcess.StartInfo.Arguments = " kill-server";
            OnLogMessage(string.Format("[RUN]{0} {1}", adbProcess.StartInfo.FileName, adbProcess.StartInfo.Arguments), false);

            adbProcess.StartInfo.UseShellExecute = false;
            adbProcess.StartInfo.CreateNoWindow = true;
            adbProcess.StartInfo.RedirectStandardOutput = true;

            adbProcess.Start();

            string output = adbProcess.StandardOutput.ReadToEnd();
            OnLogMessage(string.Format("[OUT]{0}", output), false);

            adbProcess.Close();

            if (setConnectFlag) { OnDisconnected(); }
        }

    }
}
