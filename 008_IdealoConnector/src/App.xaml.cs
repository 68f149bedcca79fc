/*
 * Sets the help product, manual and version when the app is constructed. On startup, it applies
 * German culture to the current thread, to all later threads and to WPF element language before
 * the base startup runs. The dispatcher exception handler logs unhandled exceptions and swallows
 * them.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using brideTor;

namespace IdealoConnector
{
    /// <summary>
    /// Interaktionslogik für "App.xaml"
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            Hilfe.Produkt = "zaltetix/connector-idealo";
            Hilfe.Handbuch = "admin";
            Hilfe.Version = "1.6.0";
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            //Deutsches Datumsformat setzen
            CultureInfo kultur = new CultureInfo("de-DE");
            Thread.CurrentThread.CurrentCulture = kultur;
            Thread.CurrentThread.CurrentUICulture = kultur;
            CultureInfo.DefaultThreadCurrentCulture = kultur;
            CultureInfo.DefaultThreadCurrentUICulture = kultur;
            // WPF bindings format dates and numbers from the element Language rather than the
            // thread culture, so without this override they would keep their default formatting.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            base.OnStartup(e);
        }

        public void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            SimpleLog.Log(e.Exception, true, 0);
            // Marking the exception handled stops WPF from shutting the application down after
            // logging.
            e.Handled = true;
        }
    }
}
