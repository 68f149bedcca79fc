using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

using brideTor;

namespace SystemDienste
{
    /// <summary>
    /// Application-Klasse der Systemdienste: setzt die deutsche Kultur und schreibt unbehandelte Ausnahmen ins Log
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Datum-Format-Erkennung (global für den ganzen Programmablauf, auch für die BackgroundWorker der Dienste)
            CultureInfo culture = new CultureInfo("de-DE");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            // Sprache der WPF-Elemente auf die aktuelle Kultur setzen
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            base.OnStartup(e);
        }

        /// <summary>
        /// Behandelt alle Exceptions, die im Hauptprogramm nicht mit try catch abgefangen wurden
        /// </summary>
        /// <remarks>
        /// Schreibt die Exception ins Log
        /// </remarks>
        public void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            SimpleLog.Log(e.Exception, true);
            e.Handled = true;
        }
    }
}
