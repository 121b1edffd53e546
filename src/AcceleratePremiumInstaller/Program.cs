/*
 * Shows the installer window in one copy at a time: a copy that finds the named mutex already
 * created quits without showing a window.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace AcceleratePremiumInstaller
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool first;
            using (var mutex = new Mutex(true, InstallerForm.MutexName, out first))
            {
                if (!first) return;
                Application.EnableVisualStyles();
                Application.Run(new InstallerForm());
            }
        }
    }
}
