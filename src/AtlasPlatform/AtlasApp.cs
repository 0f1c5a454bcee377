/*
 * Keeps one copy of an app running per name. The first caller takes a named mutex, and a later
 * copy signals a named event instead and backs off. The first copy's window waits on that event on
 * a background thread and restores and activates itself on each signal.
 */
using System.Threading;
using System.Windows;

namespace AtlasPlatform
{
    public static class AtlasApp
    {
        // Held for the life of the process, so later copies see the name taken.
        private static Mutex _instance;

        // ── Single instance ──

        public static bool ClaimSingleInstance(string name)
        {
            bool created;
            var m = new Mutex(true, name + ".instance", out created);
            if (created) { _instance = m; return true; }
            m.Dispose();
            // OpenExisting throws if no window has created the event yet, and the signal is then
            // dropped.
            try { EventWaitHandle.OpenExisting(name + ".activate").Set(); } catch { }
            return false;
        }

        public static void ListenForActivation(this Window window, string name)
        {
            var signal = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".activate");
            new Thread(() =>
            {
                while (signal.WaitOne())
                    window.Dispatcher.Invoke(() =>
                    {
                        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                        window.Activate();
                    });
            }) { IsBackground = true }.Start();
        }
    }
}
