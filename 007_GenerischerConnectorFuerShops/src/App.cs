/*
 * Sets up the WPF application: the constructor fills the brideTor.Hilfe settings and hooks the
 * dispatcher's unhandled-exception event. Startup forces German culture for threads and element
 * language. Any unhandled UI exception is logged and then ends the process.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using brideTor;

namespace GenerischerConnectorFuerShops
{
    public partial class App : Application
    {

        public App()
        {

            brideTor.Hilfe.Produkt = "zaltetix/generischer-connector-fuer-shops"; 
            brideTor.Hilfe.Handbuch = "admin";
            brideTor.Hilfe.Version = "1.8.1";

            this.Dispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(OnDispatcherUnhandledException);
        }

        protected override void OnStartup(StartupEventArgs e)
        {

            CultureInfo ci = new CultureInfo("de-DE");
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;

            // The element language default is overridden before base.OnStartup, so windows created
            // afterwards format bindings with de-DE.
            FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(
            XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            base.OnStartup(e);

        }

        public void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            SimpleLog.Log(e.Exception, true, 0);
            // Marking the exception handled suppresses WPF's default crash handling, and then the
            // process exits with code 0.
            e.Handled = true;
            Environment.Exit(0);
        }
    }
}
