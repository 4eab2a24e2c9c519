/*
 * Starts the Windows Forms message loop on an STA thread with a FormidableApplicationContext.
 */
using System;
using System.Windows.Forms;

namespace Formidable
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FormidableApplicationContext());
        }
    }
}
