using System;
using System.Threading;
using System.Windows;
using System.Reflection;
using Npgsql;
using Microsoft.Win32;
using System.Windows.Threading;
using brideTor;
using ShopwareConnector.ShopwareApi.v6;
using ShopwareConnector.SCSettings;
using ShopwareConnector.HauptDialog;
using ShopwareConnector.MsgDialoge;
using ShopwareConnector.Worker;
using System.IO;
using System.Data;

namespace ShopwareConnector
{
  public class App : Application
  {
    public App()
    {
      Hilfe.Produkt = "zaltetix/connector-shopware6";
      Hilfe.Handbuch = "admin";
      Hilfe.Version = "1.0.0";

      if (!Internet.TesteInternetVerbindung())
      {
        SCTools.ModulHandling.BeendeModul();
      }

      System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(Internet.ValidateServerCertificate);
    }
    protected override void OnStartup(StartupEventArgs e)
    {
      System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("de-DE");
      System.Threading.Thread.CurrentThread.CurrentCulture = ci;
      System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
      System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
      System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;

      FrameworkElement.LanguageProperty.OverrideMetadata(
              typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(
              System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

      base.OnStartup(e);
    }
    public void OnDispatcherUnhandledException(object sender
                                             , System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
      SimpleLog.Log(e.Exception, true);

      e.Handled = true;
      Environment.Exit(0);
    }
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public void InitializeComponent()
    {
      this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
    }
    [System.STAThreadAttribute()]
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public static void Main()
    {
      App app = new App();
      app.InitializeComponent();
      app.Run();
    }
  }
  public partial class MainWindow : Window
  {
    public DateTime StartZeit { get; } = DateTime.UtcNow;
    private readonly Mutex mutex;
    private Dialog einstellungenDlg = null;
    //*****************************************************************************************
    // Funktions- und Klassendefinitionen
    //*****************************************************************************************
    /// <summary>
    /// Constructor 
    /// </summary>
    public MainWindow()
    {
      Hide();

      // InitializeComponent() steht auf jeden Fall an der Stelle, denn hier wird die gesamte UI gezogen.
      // Hier kann es passieren (und ist auch schon passiert), dass ressourcefehler oder grafikfehler
      // dazu führen, dass z.B. fehlermeldungen nicht angezeigt werden, da das UI-Objekt gar nicht aufgebaut wird.
      InitializeComponent();

      if (!Zaltetix.VerbindeMitSystem(false))
      {
        SCTools.ModulHandling.BeendeModul();
      }

      // Logdatei setzen
      string MD5 = Tools.CreateMD5(AppDomain.CurrentDomain.BaseDirectory);
      string loglevel = Registry.GetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + MD5, "DebugLevel", null) as string;
      if (loglevel == null)
      {
        Registry.SetValue("HKEY_CURRENT_USER\\Software\\JalneTor\\zaltetix\\Module\\" + MD5, "DebugLevel", "Exception");
        loglevel = "Exception";
      }

      SimpleLog.SetLogFile(Path.Combine(Datenverzeichnis.Pfad, "Log", Environment.MachineName, "ShopwareConnector"),
                           null,
                           "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                           null,
                           null,
                           null,
                           null,
                           false);

      switch (loglevel.ToLower())
      {
        case "info":
          SimpleLog.SetLogFile(minSeverity: SimpleLog.Severity.Info);
          break;
        case "warning":
          SimpleLog.SetLogFile(minSeverity: SimpleLog.Severity.Warning);
          break;
        case "error":
          SimpleLog.SetLogFile(minSeverity: SimpleLog.Severity.Error);
          break;
        default:
          SimpleLog.SetLogFile(minSeverity: SimpleLog.Severity.Exception);
          break;
      }
      SimpleLog.Info($"Loging aktiviert: level={loglevel}", true);

      // Event festlegen, wenn unerwartet Fehlermeldungen auftauchen
      ((App)Application.Current).DispatcherUnhandledException += ((App)Application.Current).OnDispatcherUnhandledException;

      // Laufen die Setups oder muss das Programm beendet werden?
      if (Zaltetix.HandleSetup())
      {
        // Wir landen hier wenn die Einstellungen fehlen. Wenn vorhanden, 
        //  landen wir am Ende sowieso im Shutdown.
        SCTools.ModulHandling.BeendeModul();
      }

      string myHash = Tools.CreateMD5(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath.ToString());
      this.mutex = new Mutex(true, myHash);
      if (this.mutex.WaitOne(TimeSpan.Zero, true))
      {
        this.mutex.ReleaseMutex();
      }
      else
      {
        // zaltetix-Connector läuft schon, also nix wie weg
        SCTools.ModulHandling.BeendeModul();
      }

      // Auf Updates prüfen 
      SimpleLog.Info($"Überprüfe auf Updates", true);
      if (Update.ModulBenoetigtUpdate())
      {
        if ((MessageBox.Show("Das zaltetix-System auf Ihrem Computer ist veraltet.\n\nSoll es aktualisiert werden?",
                             "System veraltet", MessageBoxButton.YesNo, MessageBoxImage.Warning)) == MessageBoxResult.No)
        {
          SCTools.ModulHandling.BeendeModul();
        }
        Update.StarteComputerUpdate();
        SCTools.ModulHandling.BeendeModul();
      }

      // Lizenz ermitteln
      Lizenz.TesteLizenz(Settings.ModulName, "AYSCX");

      // Timer zum aktualisieren von Lizenzdaten vom Server
      DispatcherTimer DispatcherLizenzAktion = new DispatcherTimer();
      DispatcherLizenzAktion.Tick += new EventHandler(DispatcherLizenzAktion_Tick);
      DispatcherLizenzAktion.Interval = new TimeSpan(24, 00, 0);
      DispatcherLizenzAktion.Start();

      // Alte Optionen übernehmen
      HandleAlteOptionen();

      // Initialisiere App
      InitialisiereApp();

      // Teste ob der Server erreichbar ist
      if (!Internet.TesteInternetVerbindung(Settings.ShopURL))
      {
        MessageBox.Show("Leider können wir gerade keine Verbindung zu Ihrem Online-Shop unter\n" +
                        Settings.ShopURL + "\n" +
                        "herstellen.\n\n" +
                        "Bitte überprüfen Sie Ihre Internet-Verbindung und versuchen Sie, Ihren Shop manuell im Browser auszurufen",
                       "Problem beim Verbinden mit Ihrem Online-Shop",
                       MessageBoxButton.OK, MessageBoxImage.Error);
        SCTools.ModulHandling.BeendeModul();
      }

      // Aktuelle Anmeldung am ShopwareAPI testen
      ApiClient ShopwareClient = new ApiClient(Settings.ShopURL, Settings.ClientId, Settings.ClientSecret);
      if (!ShopwareClient.TesteAuth())
      {
        if (MessageBox.Show("Es gab ein Problem mit Ihren Anmeldedaten. Es war leider nicht möglich, " +
                            "mit diesen Daten eine Verbindung zum Shop herzustellen.\n\n" +
                            "Möchten Sie \n[Ja] Neue Anmeldedaten eingeben \noder \n" +
                            " [Nein] das Programm beenden und es zu einem späteren Zeitpunkt erneut versuchen.",
                            "Problem beim Anmmelden am Shop",
                            MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No)
        {
          SCTools.ModulHandling.BeendeModul();
        }
        ShopVerbinden shopVerbinden = new ShopVerbinden(false);
        shopVerbinden.ShowDialog();
      }

      // Prüfen ob zweiter Connector aktiv ist
      if (SCTools.Tools.TesteZweiterConnector(Settings.ShopURL, Settings.ClientId, Settings.ClientSecret))
      {
        SCTools.ModulHandling.BeendeModul();
      }

      if (!Zaltetix.IstConnectorUser(false))
      {
        SCTools.ModulHandling.BeendeModul();
      }

      // Initialisierung abgeschlossen, Modul kann nun starten
      SCTools.ModulHandling.InitialisiereModul();

      // Timer zum Testen von Aktionen (Aufzurufende Rubrik, Datenänderungen)
      DispatcherTimer DispatcherCheckAktion = new DispatcherTimer();
      DispatcherCheckAktion.Tick += new EventHandler(DispatcherCheckAktion_Tick);
      DispatcherCheckAktion.Interval = new TimeSpan(0, 0, 1);
      DispatcherCheckAktion.Start();

      // Alle Aufgaben aktivieren
      if (!Lizenz.ReadOnlyModus)
      {
        ExportArtikel AE = new ExportArtikel();
        ImportBestellungen IB = new ImportBestellungen();
      }

    }

    // Öffnet das Einstellungsfenster
    private void OeffneEinstellungsfenster(object Sender, EventArgs e)
    {
      OeffneEinstellungen();
    }

    // Öffnet den Konfigurationsdialog
    private void OeffneEinstellungen(bool fuerSettings = false)
    {
      if (this.einstellungenDlg == null || !this.einstellungenDlg.IsVisible)
      {
        this.einstellungenDlg = new Dialog(this.StartZeit);
      }
      if (this.einstellungenDlg.WindowState == WindowState.Minimized)
      {
        this.einstellungenDlg.WindowState = WindowState.Normal;
      }
      this.einstellungenDlg.UpdateStatistik(true);
      if (fuerSettings)
      {
        this.einstellungenDlg.tabControl.SelectedItem = this.einstellungenDlg.tab_Einstellungen;
        this.einstellungenDlg.ShowDialog();
      }
      else
      {
        this.einstellungenDlg.Show();
      }
      this.einstellungenDlg.Focus();
    }

    private void InitialisiereApp()
    {
      bool gezeigt = false;

      // WICHTIG
      //  IstInitialisiert wird in den Einstellungen (Konfigurationsdialog) aktiviert.
      // Solange das aber nicht der Fall ist, wird beim Programmstart immer der Konfigurationsdialog geöffnet
      // und solange er nicht geschlossen (gespeichert oder abgebrochen) wird nichts weiter gemacht.
      // Hier wird solange gewartet bis die Initialisierung erledigt ist.
      if (string.IsNullOrWhiteSpace(Settings.ShopURL))
      {
        ZeigeWillkommenDlg();
        gezeigt = true;
        VerbindeMitShop();
      }

      while (true)
      {
        if (Settings.IstInitialisiert)
        {
          return;
        }
        else
        {
          if (!gezeigt)
          {
            ZeigeWillkommenDlg();
            gezeigt = true;
          }
          OeffneEinstellungen(fuerSettings: true);
        }
      }
    }

    private void ZeigeWillkommenDlg()
    {
      Willkommen willkommen = new Willkommen();
      willkommen.ShowDialog();

      // Beenden wenn kein admin-recht vorhanden ist!
      if (!AktBenutzer.IstAdmin)
      {
        MessageBox.Show("Leider haben Sie NICHT DAS RECHT, die Einstellungen vorzunehmen.\n\n" +
                        "Bitte setzen Sie sich mit Ihrem zaltetix-Administrator in Verbindung.",
                        "Administrator benötigt.",
                        MessageBoxButton.OK, MessageBoxImage.Error);
        SCTools.ModulHandling.BeendeModul();
      }
    }

    private void VerbindeMitShop()
    {
      ShopVerbinden shopVerbinden = new ShopVerbinden(true);
      shopVerbinden.ShowDialog();
    }

    // Prüft zyklisch, ob das Modul aktiv beendet oder die Einstellungen aufgerufen werden sollen
    private void DispatcherCheckAktion_Tick(object sender, EventArgs e)
    {
      // Einstellungen oder Sonstiges aufrufen?
      if (brideTor.TempDaten.LeseDaten("Modul.StarteAktion",
                                       AktBenutzer.Id,
                                       AktComputer.Id,
                                       new Uri(System.Reflection.Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath,
                                       "") == "setup")
      {
        // Auswerten der Aktion
        brideTor.TempDaten.SchreibeDaten("Modul.StarteAktion",
                                         AktBenutzer.Id,
                                         AktComputer.Id,
                                         new Uri(System.Reflection.Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath,
                                         "",
                                         minuten: 1);
        OeffneEinstellungen();
      }

      // Beenden wenn zaltetix geschlossen wird.
      if (Zaltetix.TesteSystemAufShutdown())
      {
        // Semaphore auf Inaktiv prüfen
        if (Monitor.TryEnter(SCTools.Semaphore.WorkerExportArtikel))
        {
          try
          {
            if (Monitor.TryEnter(SCTools.Semaphore.WorkerImportBestellungen))
            {
              try { SCTools.ModulHandling.BeendeModul(); }
              finally { Monitor.Exit(SCTools.Semaphore.WorkerImportBestellungen); }
            }
          }
          finally
          {
            Monitor.Exit(SCTools.Semaphore.WorkerExportArtikel);
          }
        }
      }

    }

    // Alte Optionen übernehmen und migrieren.
    private void HandleAlteOptionen()
    {
      // Hat der Benutzer alle Module in ein Verzeichnis kopiert und die URL gelöscht
      // dann haben wir ein Problem.

      string exePfad = new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath;
      string URL = Option.LeseOption("ShopwareConnector.URL", 0, AktComputer.Id, exePfad);
      if (URL == null)
      {
        return; // Nix machen
      }

      // Dann kopiere sie ...
      Option.SchreibeOption(SCSettings.Settings.ModulKennungOptionen + ".URL", URL);
      Option.LoescheOption("ShopwareConnector.URL", 0, AktComputer.Id, exePfad);
      using (NpgsqlConnection Conn = new NpgsqlConnection(DB.ConnectionString))
      {
        Conn.Open();

        using (NpgsqlCommand ReadCommand = new NpgsqlCommand("select schluessel, wert from y42.optionen where schluessel LIKE 'ShopwareConnector.%' and id_benutzer = 0 and id_computer = 0 and parameter = @url", Conn))
        {
          ReadCommand.Parameters.AddWithValue("@url", URL);
          using (NpgsqlDataReader dr = ReadCommand.ExecuteReader())
          {
            while (dr.Read())
            {
              string Schluessel = dr["schluessel"].ToString();
              Option.SchreibeOption(Schluessel.Replace("ShopwareConnector.", SCSettings.Settings.ModulKennungOptionen + "."), dr["wert"].ToString());
              Option.LoescheOption(Schluessel.ToString(), URL);
            }
          }
        }

        // Auch die Datensätze in Preislisten, Bestellungen und Lager ändern
        string SQL_PL = "update std.preislisten set import_kennung = @kennung, import_id = 'master' where import_kennung = 'ShopwareConnector' and import_id = @url";
        using (NpgsqlCommand cmd = new NpgsqlCommand(SQL_PL, Conn))
        {
          cmd.Parameters.AddWithValue("@kennung", "ShopwareConnector." + Convert.ToInt32(AktModul.Kennung).ToString());
          cmd.Parameters.AddWithValue("@url", URL);
          cmd.ExecuteNonQuery();
        }

        string SQL_Bestell = "update std.bestellungen set import_kennung = @kennung where import_kennung = 'ShopwareConnector'";
        using (NpgsqlCommand cmd = new NpgsqlCommand(SQL_Bestell, Conn))
        {
          cmd.Parameters.AddWithValue("@kennung", "ShopwareConnector." + Convert.ToInt32(AktModul.Kennung).ToString());
          cmd.Parameters.AddWithValue("@url", URL);
          cmd.ExecuteNonQuery();
        }

        string SQL_Mkpl = "update std.marktplaetze set import_kennung = @kennung, import_id = 'master' where import_kennung = 'ShopwareConnector' and import_id = @url";
        using (NpgsqlCommand cmd = new NpgsqlCommand(SQL_Mkpl, Conn))
        {
          cmd.Parameters.AddWithValue("@kennung", "ShopwareConnector." + Convert.ToInt32(AktModul.Kennung).ToString());
          cmd.Parameters.AddWithValue("@url", URL);
          cmd.ExecuteNonQuery();
        }

        string SQL_Lager = "update std.lager set import_kennung = @kennung, import_id = 'master' where import_kennung = 'ShopwareConnector' and import_id = @url";
        using (NpgsqlCommand cmd = new NpgsqlCommand(SQL_Lager, Conn))
        {
          cmd.Parameters.AddWithValue("@kennung", "ShopwareConnector." + Convert.ToInt32(AktModul.Kennung).ToString());
          cmd.Parameters.AddWithValue("@url", URL);
          cmd.ExecuteNonQuery();
        }
      }
    }

    // Timer für Lizenzprüfungen
    private void DispatcherLizenzAktion_Tick(object sender, EventArgs e)
    {
      // Vom Server Lizenzdaten aktualisieren.
      Lizenz.AktualisiereLizenzDatenVomServer(Settings.ModulName);
    }
  }
}
