using System;
using System.Windows.Forms;

namespace WebSrv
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
            // Visual styles and GDI text rendering must be set before the first window is created,
            // so these two calls come before Run.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
