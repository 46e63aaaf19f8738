namespace SydeDex
{
    using System;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// The main window: the connection state, the log, and the adb reset button.
    /// </summary>
    class MainForm : Form
    {
        internal ConnectionManager Manager = new ConnectionManager();
        internal Label StateLabel = new Label { Dock = DockStyle.Top, Height = 40, Text = "未连接" };
        internal TextBox LogBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        internal Button ResetButton = new Button { Dock = DockStyle.Bottom, Text = "重置 ADB" };

        public MainForm()
        {
            Text = "SydeDex";
            Width = 800;
            Height = 500;
            Controls.Add(LogBox);
            Controls.Add(StateLabel);
            Controls.Add(ResetButton);

            Manager.Connected += (sender, e) => BeginInvoke((Action)(() => StateLabel.Text = "已连接: " + e.Host));
            Manager.Disconnected += (sender, e) => BeginInvoke((Action)(() => StateLabel.Text = "未连接"));
            Manager.LogMessage += (sender, e) => BeginInvoke((Action)(() =>
            {
                LogBox.AppendText(e.Message + Environment.NewLine);
                if (e.isWarning)
                {
                    StateLabel.Text = e.Message;
                }
            }));
            ResetButton.Click += (sender, e) => Manager.AdbReset();
            // Run off the UI thread, so the worker ends there and Stop can wait for it on closing.
            Load += (sender, e) => ThreadPool.QueueUserWorkItem(state => Manager.Run());
            FormClosing += (sender, e) => Manager.Stop();
        }
    }
}
