/*
 * Checks how the maintenance program was launched, sets German culture for all threads and for
 * WPF, and turns unhandled UI-thread exceptions into a logged error box. The constructor ends the
 * process unless there are exactly five command-line entries and the second one equals the fixed
 * marker. OnStartup then applies the culture before any window is created.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using brideTor;

namespace WartungsModul
{
    public partial class App
        : Application
    {
        public App()
        {
            string[] args = Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the executable path at index 0, so five entries means four
            // real arguments, and MainWindow reads indexes 2 to 4 of them.
            if (args.Length != 5)
            {
                MessageBox.Show("Das Wartungssmodul kann nicht direkt gestartet werden", "Start", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(0);
            }
            if (args[1] != "y42")
            {
                MessageBox.Show("Das Wartungssmodul kann nicht direkt gestartet werden", "Start",MessageBoxButton.OK,MessageBoxImage.Error);
                Environment.Exit(0);
            }
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            CultureInfo ci = new CultureInfo("de-DE");
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;

            // WPF elements take their Language from this default and not from the thread culture,
            // so without it bindings would still format numbers and dates as en-US.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            base.OnStartup(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            System.Diagnostics.Trace.TraceError(e.Exception.ToString());
            MessageBox.Show("Ein unerwarteter Fehler ist aufgetreten:" + Environment.NewLine + e.Exception.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the dispatcher running instead of letting the
            // process terminate.
            e.Handled = true;
        }
    }
}
