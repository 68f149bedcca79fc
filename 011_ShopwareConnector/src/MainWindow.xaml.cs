/*
 * The hidden main window drives module startup: its constructor runs a fixed chain of checks
 * (system connection, logging, setup, single instance, updates, license), migrates old option
 * keys, forces the shop connection and settings to be completed and probes shop authentication.
 * After that it starts a one-second dispatcher timer and the ExportArtikel and ImportBestellungen
 * objects. Any failed check calls ModulHandling.BeendeModul. The timer polls for an external setup
 * request and for a system shutdown, acting on shutdown only when neither worker lock is held. The
 * settings dialog is shared by the timer, the initialisation loop and the menu handler through one
 * field.
 */
namespace ShopwareConnector {
  using System;
  using System.Windows;
  using System.Windows.Threading;
  using ShopwareConnector.HauptDialog;
  using ShopwareConnector.MsgDialoge;
  using ShopwareConnector.SCTools;
  using ShopwareConnector.ShopwareApi.v5;
  using Npgsql;
  using brideTor;
  using System.Threading;
  using ShopwareConnector.Worker;
  using Microsoft.Win32;
  using System.Reflection;

  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window {
    /// <summary>
    /// Creation time in UTC, handed to each new settings dialog.
    /// </summary>
    public DateTime StartZeit { get; } = DateTime.UtcNow;
    readonly Mutex mutex;
    /// <summary>
    /// One settings dialog, reused while visible so repeated requests focus it instead of opening
    /// copies.
    /// </summary>
    Dialog einstellungenDlg;

    public MainWindow() {

      this.Hide();
      InitializeComponent();

      // Verbinde mit y42
      if (!Zaltetix.VerbindeMitSystem()) {
        ModulHandling.BeendeModul();
      }
      // The registry key is per install directory: hashing the base directory lets copies of the
      // module in different folders keep their own debug level.
      string md5AssemblyPfad = Tools.CreateMD5(AppDomain.CurrentDomain.BaseDirectory);
      string debugLevel = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\JalneTor\zaltetix\Module\" + md5AssemblyPfad, "DebugLevel", null);
      // A missing value is written back as "Exception" so the entry exists for later editing.
      if (debugLevel == null) {
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\JalneTor\zaltetix\Module\" + md5AssemblyPfad, "DebugLevel", "Exception");
        debugLevel = "Exception";
      }

      // Starte Logging
      SimpleLog.SetLogFile(System.IO.Path.Combine(Datenverzeichnis.Pfad, "Log", Environment.MachineName, "ShopwareConnector"), fileNameAdditive: "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
      // The log file set just above gets "_" plus the start time in Unix milliseconds, so each
      // start writes a new file. Matching is case-insensitive: "Warning" selects Severity.Warning,
      // and any unknown value such as "debug" falls to Exception.
      switch (debugLevel.ToLower()) {
        case "info":
          SimpleLog.SetLogFile(minErrorLevel: SimpleLog.Severity.Ok);
          break;
        case "warning":
          SimpleLog.SetLogFile(minErrorLevel: SimpleLog.Severity.Warning);
          break;
        case "error":
          SimpleLog.SetLogFile(minErrorLevel: SimpleLog.Severity.Error);
          break;
        default:
          SimpleLog.SetLogFile(minErrorLevel: SimpleLog.Severity.Exception);
          break;
      }
      SimpleLog.Info("Loging aktiviert: level=" + debugLevel);
      ((App)Application.Current).DispatcherUnhandledException += ((App)Application.Current).OnDispatcherUnhandledException;

      // Behandele Setup
      if (Zaltetix.HandleSetup()) {
        ModulHandling.BeendeModul();
      }
      // Teste auf laufendes Programm
      // wir können immer nur ein Programm starten
      string mutexId = Tools.CreateMD5(new System.Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath.ToString());
      mutex = new Mutex(true, mutexId);
      // If another process holds the named mutex, the zero-timeout wait fails and BeendeModul is
      // called; otherwise only the extra lock from WaitOne is released, while the ownership from
      // the constructor's initiallyOwned flag stays with this thread.
      if (mutex.WaitOne(TimeSpan.Zero, true)) {
        mutex.ReleaseMutex();
      } else {
        ModulHandling.BeendeModul();
      }

      // Teste auf Updates
      SimpleLog.Info("Überprüfe auf Updates");
      // BeendeModul is called in both branches, after a refusal or after starting the computer
      // update, so the constructor only continues when no update is needed.
      if (Update.ModulBenoetigtUpdate()) {
        if (MessageBox.Show("Das zaltetix-System auf Ihrem Computer ist veraltet.\n\nSoll es aktualisiert werden?",
          "System veraltet", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) {
          ModulHandling.BeendeModul();
        }
        // sperre Computer
        Update.StarteComputerUpdate();
        ModulHandling.BeendeModul();
      }
      // Lizenzen
      Lizenz.TesteLizenz(SCSettings.Settings.ModulName, "AYSCX");
      // Update alte Optionen
      HandleAlteOptionen();
      // lade Buttons und was man sonst noch braucht
      InitialisiereApp();
      // Teste Anmeldung am Marktplatz
      TesteAuth();

      // teste, ob der User als fremder Benutzer gestartet wurde
      if (!Zaltetix.IstConnectorUser()) {
        ModulHandling.BeendeModul();
      }

      ModulHandling.InitialisiereModul();

      // Starte Timer für Aktionen vom CP
      DispatcherTimer dispatcherCheckAktion = new DispatcherTimer();
      dispatcherCheckAktion.Tick += new EventHandler(DispatcherCheckAktion_Tick);
      // A DispatcherTimer ticks on the UI thread, so the handler can open dialogs directly.
      dispatcherCheckAktion.Interval = new TimeSpan(0, 0, 1);
      dispatcherCheckAktion.Start();

      // starte Threads
      if (!Lizenz.ReadOnlyModus) {
        var tmpExportArtikel = new ExportArtikel();
        var tmpImportBestellungen = new ImportBestellungen();
      }
    }





    /// <summary>
    /// Moves settings from the old key layout to keys that include the module identifier. Nothing
    /// happens unless the old per-computer URL option still exists; it is deleted right after
    /// copying, so later starts return early. This runs before InitialisiereApp so Settings.ShopURL
    /// already finds the copied URL and the connection dialog is skipped.
    /// </summary>
    private void HandleAlteOptionen() {
      // update alte Schlüssel
      string exePfad = new System.Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath;
      string url = Option.LeseOption("ShopwareConnector.URL", 0, AktComputer.Id, exePfad);
      if (url == null) return;
      Option.SchreibeOption("ShopwareConnector." + AktModul.Kennung + ".URL", url);
      Option.LoescheOption("ShopwareConnector.URL", 0, AktComputer.Id, exePfad);

      using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString)) {
        conn.Open();
        // Global rows (user 0, computer 0) whose parameter is the old URL are renamed by inserting
        // the identifier after the prefix, e.g. with identifier 7 "ShopwareConnector.Shop.User"
        // becomes "ShopwareConnector.7.Shop.User", and the old row is removed.
        using (NpgsqlCommand cmd = new NpgsqlCommand("select schluessel, wert from y42.optionen where schluessel LIKE 'ShopwareConnector.%'" +
          " and id_benutzer = 0 and id_computer = 0 and parameter = @url", conn)) {
          cmd.Parameters.AddWithValue("@url", url);
          using (NpgsqlDataReader myReader = cmd.ExecuteReader()) {
            while (myReader.Read()) {
              string key = myReader["schluessel"].ToString();
              Option.SchreibeOption(key.Replace("ShopwareConnector.", "ShopwareConnector." + AktModul.Kennung + "."), myReader["wert"].ToString());
              Option.LoescheOption(key, url);
            }
          }
        }
        // Convert.ToInt32 puts only a number into the SQL text. Price lists, marketplaces and
        // stock rows tied to the old URL get the new identifier and import_id 'master'; order rows
        // are renamed by identifier alone, whatever their URL.
        using (NpgsqlCommand cmd = new NpgsqlCommand("update std.preislisten set import_kennung = 'ShopwareConnector." + Convert.ToInt32(AktModul.Kennung) + "'" +
          ", import_id = 'master' where import_kennung = 'ShopwareConnector' and import_id = @url", conn)) {
          cmd.Parameters.AddWithValue("@url", url);
          cmd.ExecuteNonQuery();
        }
        using (NpgsqlCommand cmd = new NpgsqlCommand("update std.bestellungen set import_kennung = 'ShopwareConnector." + Convert.ToInt32(AktModul.Kennung) + "'" +
          " where import_kennung = 'ShopwareConnector'", conn)) {
          cmd.Parameters.AddWithValue("@url", url);
          cmd.ExecuteNonQuery();
        }
        using (NpgsqlCommand cmd = new NpgsqlCommand("update std.marktplaetze set import_kennung = 'ShopwareConnector." + Convert.ToInt32(AktModul.Kennung) + "'" +
          ", import_id = 'master' where import_kennung = 'ShopwareConnector' and import_id = @url", conn)) {
          cmd.Parameters.AddWithValue("@url", url);
          cmd.ExecuteNonQuery();
        }
        using (NpgsqlCommand cmd = new NpgsqlCommand("update std.lager set import_kennung = 'ShopwareConnector." + Convert.ToInt32(AktModul.Kennung) + "'" +
          ", import_id = 'master' where import_kennung = 'ShopwareConnector' and import_id = @url", conn)) {
          cmd.Parameters.AddWithValue("@url", url);
          cmd.ExecuteNonQuery();
        }
      }
    }

    /// <summary>
    /// Probes the shop API with the stored URL, user and token by requesting the version resource.
    /// Only an error whose message reads "invalid or missing auth" in any case opens the connection
    /// dialog; any other error, such as an unreachable shop, is ignored and startup continues.
    /// </summary>
    private void TesteAuth() {
      try {
        ApiClient client = new ApiClient(SCSettings.Settings.ShopURL, SCSettings.Settings.BenutzerName, SCSettings.Settings.Token);
        client.GetVersionResource().Get();
      } catch (Exception ex1) {
        if (ex1.Message.ToLower() == "invalid or missing auth") {
          ShopVerbinden shopVerbindenDlg = new ShopVerbinden();
          shopVerbindenDlg.ShowDialog();
        }
        return;
      }
    }


    private void OeffneEinstellungsfenster(object Sender, EventArgs e) {

      OeffneEinstellungen();
    }



    /// <summary>
    /// With fuerSettings the dialog opens modally on the settings tab, so the caller blocks until
    /// it closes; otherwise it opens modeless and returns at once. UpdateStatistik(true) runs on
    /// every open, reused or new.
    /// </summary>
    private void OeffneEinstellungen(bool fuerSettings = false) {

      // wenn noch kein Fenster offen ist, dann ein neues öffnen
      if (einstellungenDlg == null || !einstellungenDlg.IsVisible) {
        einstellungenDlg = new Dialog(StartZeit);
      }

      // falls es minimiert ist, sollte es wieder angezeigt werden
      if (einstellungenDlg.WindowState == System.Windows.WindowState.Minimized) {
        einstellungenDlg.WindowState = System.Windows.WindowState.Normal;
      }
      // heitzutage führen zu lange Ladezeiten, deswegen vorservativ neu laden
      einstellungenDlg.UpdateStatistik(true);

      // Einstellungen werden vom Hinweisfenster aufgerufen
      if (fuerSettings) {
        einstellungenDlg.tabControl.SelectedItem = einstellungenDlg.tab_Einstellungen;
        einstellungenDlg.ShowDialog();
      } else {
        einstellungenDlg.Show();
      }
      einstellungenDlg.Focus();
    }


    /// <summary>
    /// A missing shop URL first goes through the connection dialog. The welcome dialog is shown at
    /// most once, then the settings dialog reopens modally until the stored Init flag reads "1", so
    /// closing it without finishing just opens it again.
    /// </summary>
    private void InitialisiereApp() {
      bool bereitsGefragt = false;

      // wenn URL noch nicht gesetzt, muss der Shop ausgewählt werden
      if (string.IsNullOrWhiteSpace(SCSettings.Settings.ShopURL)) {
        ZeigeWillkommenDlg();
        bereitsGefragt = true;
        VerbindeMitShop();
      }

      // und noch weitere Settings
      while (!SCSettings.Settings.IstInitialisiert) {
        if (!bereitsGefragt) {
          ZeigeWillkommenDlg();
          bereitsGefragt = true;
        }
        OeffneEinstellungen(fuerSettings: true);
      }
    }



    /// <summary>
    /// For a non-admin user an error is shown and BeendeModul is called, because only admins may
    /// complete the settings.
    /// </summary>
    private void ZeigeWillkommenDlg() {

      Willkommen willkommenDlg = new Willkommen();
      willkommenDlg.ShowDialog();

      // teste, ob der User ein Admin ist, dann braucht er nicht mehr suchen
      if (!AktBenutzer.IstAdmin) {
        MessageBox.Show("Leider haben Sie NICHT DAS RECHT, die Einstellungen vorzunehmen.\n\nBitte setzen Sie sich mit Ihrem zaltetix-Administrator in Verbindung.", "Administrator benötigt.", MessageBoxButton.OK, MessageBoxImage.Error);
        ModulHandling.BeendeModul();
      }
    }


    private void VerbindeMitShop() {
      ShopVerbinden shopVerbindenDlg = new ShopVerbinden(initialisiere: true);
      shopVerbindenDlg.ShowDialog();
    }

    /// <summary>
    /// Runs every second. A stored start action of "setup" for this user, computer and executable
    /// is overwritten with an empty value before the settings dialog opens, so each request is
    /// handled once.
    /// </summary>
    void DispatcherCheckAktion_Tick(object sender, EventArgs e)
    {
      // Teste auf Aktion vom CP
      if (TempDaten.LeseDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id, new System.Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "") == "setup") {
        TempDaten.SchreibeDaten("Modul.StarteAktion", AktBenutzer.Id, AktComputer.Id, new System.Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath, "", 1);
        OeffneEinstellungen();
      }

      // teste auf Computer-Shutdown
      if (Zaltetix.TesteSystemAufShutdown()) {
        // warte bis alle grad noch laufenden Threads fertig sind.
        if (Monitor.TryEnter(SCTools.Semaphore.WorkerExportArtikel)) {
          // On shutdown BeendeModul is reached only when both worker lock objects can be taken
          // immediately; if either is busy, any lock taken here is released and the next tick
          // tries again.
          try {
            if (Monitor.TryEnter(SCTools.Semaphore.WorkerImportBestellungen)) {
              try {
                ModulHandling.BeendeModul();

              } finally {
                Monitor.Exit(SCTools.Semaphore.WorkerImportBestellungen);
              }
            }
          } finally {
            Monitor.Exit(SCTools.Semaphore.WorkerExportArtikel);
          }
        }
      }
    }
  }
}
