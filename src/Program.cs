/*
 * Opens the queue window for the fixed service name and runs the Windows Forms message loop until
 * the window closes.
 */
using System;
using System.Windows.Forms;

namespace EmailAgentNetConfig
{
    static class Program
    {
        public const string SERVICE_NAME = "EmailAgentNet";     // the Windows service whose queues are edited

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(SERVICE_NAME));
        }
    }
}
