namespace SydeDex
{
    using System;
    using System.Net;
    using System.Windows.Forms;

    static class Program
    {
        /// <summary>
        /// The local end of "adb forward". The device's own server defaults to 8080, so this port
        /// differs from it.
        /// </summary>
        public const int Default_Port = 18080;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// One GET of url. GetResponse throws on a failure status, so a response is a success;
        /// on failure err holds the reason.
        /// </summary>
        public static bool doHttpRequest(string url, ref string err)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }
    }
}
