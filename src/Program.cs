/*
 * Sets up Windows Forms rendering and hands any command-line arguments to PalmSecureServer.Run;
 * with no arguments it exits.
 */
using System;
using System.Windows.Forms;

namespace LandeTro
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length != 0)
            {
                PalmSecureServer.Run(args);
            }
        }
    }
}
