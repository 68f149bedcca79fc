/*
 * Prepares the WPF application before any window runs: the constructor records help metadata,
 * checks internet access and installs a process-wide server-certificate callback for HTTPS
 * requests made through ServicePointManager. OnStartup switches threads and WPF elements to German
 * formatting, and MainWindow attaches OnDispatcherUnhandledException once logging is configured.
 */
namespace ShopwareConnector {
  using System;
  using System.Globalization;
  using System.Threading;
  using brideTor;
  using System.Net;

  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : System.Windows.Application {
    public App() : base() {
      Hilfe.Produkt = "zaltetix/connector-shopware5";
      Hilfe.Handbuch = "admin";
      Hilfe.Version = "1.13.1";
      // teste, ob das Modul Zugriff auf das Internet hat
      if (!Internet.TesteInternetVerbindung()) {
        SCTools.ModulHandling.BeendeModul();
      }

      // teste aufs Serverzertifikat
      ServicePointManager.ServerCertificateValidationCallback = Internet.ValidateServerCertificate;
    }


    // setze die Sprache für alle Threads und Dialoge auf Deutsch
    protected override void OnStartup(System.Windows.StartupEventArgs e) {
      var cultureInfo = new CultureInfo("de-DE");
      Thread.CurrentThread.CurrentCulture = cultureInfo;
      Thread.CurrentThread.CurrentUICulture = cultureInfo;
      // The default-thread cultures also cover threads created later, not only the UI thread.
      CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
      CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;


      // WPF elements format bindings by FrameworkElement.Language, which ignores the thread
      // culture, so its default is overridden to de-DE here.
      System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(
        typeof(System.Windows.FrameworkElement),
        new System.Windows.FrameworkPropertyMetadata(
          System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)
        )
      );

      base.OnStartup(e);
    }


    public void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
      SimpleLog.Log(e.Exception, true);
      // Marking the exception handled keeps the application running after it has been logged.
      e.Handled = true;
    }
  }
}
