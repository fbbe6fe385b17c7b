/*
 * Runs UpdateForm as the application's main window.
 */
using System;
using System.Windows.Forms;

namespace MelriVan
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new UpdateForm());
        }
    }
}
