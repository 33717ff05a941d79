using System;
using System.Threading;
using System.Windows.Forms;
using CyUSB;
using Microsoft.Win32;


namespace GSDeviceMonitor
{
    static class Program
    {
        /// <summary>
        /// This named mutex is visible to every process in the session. A second instance fails
        /// WaitOne and returns from Main without showing anything.
        /// </summary>
        static Mutex mutex = new Mutex(true, "{E558AA3B-0988-4DDA-9569-C938137F7EE8}");

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            //Cannot allow for multiple instances to run
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                ApplicationContext ctx = new GSTrayApplicationContext();
                Application.Run(ctx);
                mutex.ReleaseMutex();
            }
        }
    }
}
