/*
 * Handles startup in one of three ways. A process started to apply an update does that job and
 * exits. A second copy in the same logon session finds the named mutex already taken and exits.
 * Any other process keeps the mutex and shows MainWindow. OnExit releases the mutex only if this
 * process created it, and disposes it in every case.
 */
using System.Threading;
using System.Windows;
using DreamStarter.UI;
using DreamStarter.Core;

namespace DreamStarter
{
    public partial class App : Application
    {
        private const string SingleInstanceMutexName = @"Local\ZenteVik.DreamLauncher.SingleInstance";

        private Mutex singleInstanceMutex;
        private bool ownsSingleInstanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // This runs before the mutex is created, so the update helper never holds it;
            // otherwise the starter it launches could find the mutex taken and shut down.
            if (SelfUpdater.TryHandleCommandLine(e.Args))
            {
                Shutdown();
                return;
            }

            bool createdNew;
            // When the mutex already exists, createdNew is false and this process does not own it.
            singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
            ownsSingleInstanceMutex = createdNew;
            if (!createdNew)
            {
                singleInstanceMutex.Dispose();
                singleInstanceMutex = null;
                Shutdown();
                return;
            }

            base.OnStartup(e);

            MainWindow window = new MainWindow();
            this.MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // ReleaseMutex throws if the calling thread does not own the mutex, so the exception
            // is swallowed and exit continues.
            if (ownsSingleInstanceMutex && singleInstanceMutex != null)
            {
                try
                {
                    singleInstanceMutex.ReleaseMutex();
                }
                catch
                {
                }
            }

            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Dispose();
                singleInstanceMutex = null;
            }

            ownsSingleInstanceMutex = false;
            base.OnExit(e);
        }
    }
}
