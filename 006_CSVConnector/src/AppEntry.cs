using CSVConnector.Dialoge.MsgDialoge;

using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

namespace CSVConnector
{
    /// <summary>
    /// Application Root-Object
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            //Aufrufinfo für die Hilfe
            brideTor.Hilfe.Produkt = "zaltetix/zaltetix-csv";
            brideTor.Hilfe.Handbuch = "admin";
            brideTor.Hilfe.Version = "1.5.0";
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            //Für die DateTime-Typen, das Kalender-Steuerelement verwendet den deutsch Formatierung
            CultureInfo de = new CultureInfo("de-DE");
            Thread.CurrentThread.CurrentCulture = de;
            Thread.CurrentThread.CurrentUICulture = de;
            // Threads created later also start with the German culture.
            CultureInfo.DefaultThreadCurrentCulture = de;
            CultureInfo.DefaultThreadCurrentUICulture = de;
            // WPF bindings ignore the thread culture and format as en-US by default; this makes
            // them use de-DE. The override may be registered only once per AppDomain.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            base.OnStartup(e);
        }

        public void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            //Um abstürze zu vermeiden, benutzen wir hier einen globalen Try/Catch, damit wir im Zweifel noch einen Log-Eintrag bekommen
            brideTor.SimpleLog.Log(e.Exception, true);
            // Marking the exception handled keeps the application running after it is logged.
            e.Handled = true;
        }
    }
}
