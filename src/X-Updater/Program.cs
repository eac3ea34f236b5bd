/*
 * Runs one MainForm's message loop on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace X_Updater
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
