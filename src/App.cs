/*
 * Starts the WPF application and shows MainWindow.
 */
using System;
using System.Windows;

namespace QuareDex.RigCard
{
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            var app = new App();
            // Unhandled UI-thread exceptions show their message and are marked handled so the app
            // keeps running.
            app.DispatcherUnhandledException += (s, e) =>
            {
                MessageBox.Show(e.Exception.Message, "Rig Card", MessageBoxButton.OK, MessageBoxImage.Warning);
                e.Handled = true;
            };
            app.Run(new MainWindow());
        }
    }
}
