/*
 * Runs the Eto WPF app as a single instance: a named mutex created at type load guards Main, the
 * first process shows the main form and then releases it, and any later process only shows an
 * error box.
 */
using System;
using System.Threading;
using Eto;
using Eto.Forms;

namespace ZooAdmin.Wpf
{
	public class Program
	{
        private static readonly Mutex g_mutex = new Mutex(true, "{20BCE8BD-A17F-4600-9F9E-0A0927803B7D}");

        [STAThread]
		public static void Main(string[] args)
		{
            // A zero timeout checks ownership without blocking; the mutex was requested as
            // initially owned, so a process that created it succeeds here.
            if (g_mutex.WaitOne(TimeSpan.Zero, true))
            {
                // Core debugging needs an attached debugger and /coredebug as the first argument,
                // in any letter case.
                if (System.Diagnostics.Debugger.IsAttached && args.Length>0 && args[0].ToLower().Equals("/coredebug"))
                {
                    MainForm.CoreDebug = true;
                }

                // Currently this application only supports the WPF platform
                var app = new Application(Eto.Platforms.Wpf);

                app.Run(new MainForm());

                g_mutex.ReleaseMutex();
            }
            else
            {
                var app = new Application(Eto.Platforms.Wpf);

                MessageBox.Show("An instance of Zoo Administrator is already running", "Zoo Administrator", MessageBoxButtons.OK, MessageBoxType.Error, MessageBoxDefaultButton.Default);

            }
        }
    }
}
