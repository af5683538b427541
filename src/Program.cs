/*
 * Runs the ECLibNoBGT window's message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace ECLibSharpExample
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new ECLibNoBGT());
        }
    }
}
