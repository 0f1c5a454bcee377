/*
 * Starts the VaultGuard WPF window as a single instance, with a catch-all UI error handler that
 * keeps the app running.
 */
using System;
using System.Windows;
using AtlasPlatform;

namespace AtlasVaultGuardWpf { 
public class Program
{
    [STAThread]
    public static void Main()
    {
        if (!AtlasApp.ClaimSingleInstance("ATLASVaultGuard"))
            return;

        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.DispatcherUnhandledException += (s, ev) =>
        {
            try { MessageBox.Show("Error: " + ev.Exception.Message, "ATLAS VaultGuard\u2122", MessageBoxButton.OK, MessageBoxImage.Error); }
            catch { }
            // Marking the exception handled keeps the app running; the inner try keeps a failing
            // message box from escaping the handler.
            ev.Handled = true;
        };
        var mainWindow = new MainWindow();
        mainWindow.ListenForActivation("ATLASVaultGuard");
        mainWindow.Show();
        app.Run();
    }
} }
