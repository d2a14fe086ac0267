/*
 * Starts the card formatter by showing its main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace CardFormatter
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new CardFmtUI());
        }
    }
}
