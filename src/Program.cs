/*
 * Runs CheckForm as the main window on a single-threaded-apartment UI thread.
 */
using System;
using System.Windows.Forms;

namespace renranex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new CheckForm());
        }
    }
}
