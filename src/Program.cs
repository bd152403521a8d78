using System;
using System.Security.Principal;
using System.Windows.Forms;

namespace TrayApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Dodaj globalne handlery błędów, aby uniknąć cichych crashy
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                Exception ex = (Exception)args.ExceptionObject;
                Logger.Log($"Unhandled exception: {ex.Message}\n{ex.StackTrace}");
            };

            // Covers only exceptions raised on the Windows Forms UI thread; errors on other
            // threads reach the AppDomain handler instead.
            Application.ThreadException += (sender, args) =>
            {
                Logger.Log($"Unhandled thread exception: {args.Exception.Message}\n{args.Exception.StackTrace}");
            };

            Application.EnableVisualStyles();
            // Must run before any window or control is created, or Windows Forms throws
            // InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);

            // Sprawdź, czy działamy na koncie SYSTEM
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // True only for the LocalSystem account; other service accounts still get the tray UI.
            if (identity.IsSystem)
            {
                Logger.Log("Running as SYSTEM account. Starting background tasks without GUI.");
                // Uruchom tylko zadania w tle
                var service = new BackgroundService();
                service.Start();
                
                // Przejdź w pętlę komunikatów, aby proces nie zakończył działania
                Application.Run();
            }
            else
            {
                // Returns only when the context exits the thread.
                Application.Run(new TrayApplicationContext());
            }
        }
    }
}
