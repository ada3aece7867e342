using System;
using System.Windows.Forms;

namespace dvp2_tuner
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The Windows Forms timers that poll the USB device only tick while this message loop
            // runs.
            Application.Run(new FormMain());
        }
    }
}
