/*
 * Enables visual styles and GDI text rendering by default, which must be done before any window
 * exists, then runs MainForm's message loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace Broadcaster
{
    static class Program
    {
        /* точка входа приложения */
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
