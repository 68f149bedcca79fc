using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using brideTor;

namespace SelectlineConnector
{
    /// <summary>
    /// Application-Klasse, die unbehandelte Ausnahmen ins Log schreibt
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set in the constructor so they are in place before OnStartup runs and before any window
        /// exists.
        /// </summary>
        public App()
        {
            brideTor.Hilfe.Produkt = "zaltetix/connector-selectline";
            brideTor.Hilfe.Handbuch = "admin";
            brideTor.Hilfe.Version = "1.9.0";
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            //Datum-Format-Erkennung (global für den ganzen Programmablauf
            //muss benutzt werden, da das Datumerkennung irgendwie geht
            CultureInfo culture = new CultureInfo("de-DE");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            // The default thread cultures apply to threads started later, such as background
            // workers; the two lines above cover only the UI thread.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            //Sprache der WPF-Elemente auf die aktuelle Kultur setzen
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            // The Startup event raised here, and the StartupUri window, already see the de-DE
            // culture and WPF language.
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
            // Marking it handled keeps the module running instead of letting WPF end the process.
            e.Handled = true;
        }
    }
}
