/*
 * Starts the application by showing frmAutoDownload as its main window.
 */
using System;
using System.Windows.Forms;

namespace AutoUpdater
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for COM-based features such as dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Blocks until frmAutoDownload closes, and then the process exits.
            Application.Run(new frmAutoDownload());
        }
    }
}
