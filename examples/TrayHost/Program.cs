// Example tray host for the desktop notification client library: shows the client service's
// notifications as balloons until Exit is chosen from the tray icon's menu.
using System;
using System.Windows.Forms;
using GalsaNia.DesktopNotification.ClientLibrary;

namespace TrayHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            using (var client = new NotificationClient())
            {
                client.Initialize();
                Application.Run();
            }
        }
    }
}
