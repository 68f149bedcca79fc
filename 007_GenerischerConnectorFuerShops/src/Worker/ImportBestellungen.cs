/*
 * Polls a remote FTP, FTPS or SFTP directory for order XML files and imports each new order, with
 * its two addresses and its line items, into the database. A five-second dispatcher timer starts a
 * background worker, and the worker returns at once unless a shared lock is free and the
 * configured interval since the stored last-import time has passed. For each matching file the
 * worker downloads a local copy, parses it, and checks for a duplicate on one connection. It
 * writes the order inside a transaction on the other connection, then moves the remote file into a
 * backup or failure subfolder. Problems are collected by Log into a text buffer, which
 * SendeLogWennNotwendig sends as one notification at the end of every run, or earlier once the
 * buffer grows large.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Threading;
using System.Xml;
using Dapper;
using GenerischerConnectorFuerShops.LorreTia;
using Npgsql;
using WinSCP;
using brideTor;
using brideTor.Models.Std;

namespace GenerischerConnectorFuerShops.Worker
{
    /// <summary>
    /// Lives for the whole polling period: its constructor starts the timer, and every later run
    /// reuses the same worker, connections and log buffer.
    /// </summary>
    class ImportBestellungen
    {
        /// <summary>
        /// Runs every five seconds, so the real gap between imports is the configured interval
        /// rounded up to the next tick.
        /// </summary>
        private readonly DispatcherTimer timerWorker = new DispatcherTimer();
        /// <summary>
        /// DoWork runs on a thread-pool thread, so the FTP and database work does not block the
        /// dispatcher thread that owns the timer.
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();
        /// <summary>
        /// Used only for the transactional inserts of addresses, order and positions.
        /// </summary>
        private readonly NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Used for lookups (duplicate check, matching, article, brand). Because it is a separate
        /// connection, these reads cannot see rows inserted by the still-open transaction on
        /// connectionMain.
        /// </summary>
        private readonly NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionString);

        /// <summary>
        /// Buffers the error texts of one run until SendeLogWennNotwendig sends them as one message
        /// and clears it; it is reset at the start of each run.
        /// </summary>
        private string LogMsg { get; set; } = "";

        /// <summary>
        /// Must be created on a thread with a running dispatcher, because the DispatcherTimer
        /// raises Tick on the creating thread.
        /// </summary>
        public ImportBestellungen()
        {
            // Resets the "orders since start" counter on each construction; the ".Gesamt" total
            // counter is never reset here.
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".BestellungenImport.Start", "0");

            // The handler is attached and the interval set before Start, so the first tick comes
            // five seconds after construction.
            timerWorker.Tick += DispatcherTimer_Tick;
            timerWorker.Interval = new TimeSpan(0, 0, 5);
            timerWorker.Start();

            // Only DoWork is subscribed, so an exception that escapes the handler ends up only in
            // the worker's completion result.
            Worker.DoWork += Worker_DoWorkAsync;
        }

        /// <summary>
        /// Fires on the dispatcher thread every five seconds, whether or not an import is due; the
        /// due check happens inside the worker.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // RunWorkerAsync throws InvalidOperationException while the worker is still busy, so a
            // tick that arrives during a long import is simply dropped.
            if (!Worker.IsBusy)
            {
                // The worker sets LogMsg and the counters, and only one run is started at a time.
                Worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// The lock is taken with TryEnter rather than Enter, so if another holder has it this run
        /// does nothing instead of waiting; the outer finally releases it only when it was
        /// acquired.
        /// </summary>
        private void Worker_DoWorkAsync(object sender, DoWorkEventArgs e)
        {
            // Anti-Thread-Guard einbauen!
            if (Monitor.TryEnter(BrateBex.Semaphore.WorkerImportBestellungen))
            {
                // This try exists only so that the Monitor.Exit below runs on every return path,
                // including the early returns inside.
                try
                {
                    // Any failure to read, parse or write the stored timestamp ends this run
                    // without importing.
                    try
                    {
                        // Example: with an interval of 300 seconds and a stored time of 10:00:00,
                        // every run before 10:05:00 returns here. The new time is written before
                        // the import begins, so a run that fails later still counts as done for
                        // the interval. Both the parse and the ToString use the current culture.
                        if (DateTime.Parse(Option.LeseOption(Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", "31-12-1970 00:00:00")).AddSeconds(Settings.TimerImportBestellungen) > DateTime.UtcNow) return;
                        else Option.SchreibeOption(Settings.ModulKennungOptionen + ".ImportBestellungen.LetzterImport", DateTime.UtcNow.ToString());
                    }
                    catch { return; }

                    // Stopping the timer means no further ticks will start the worker; the lock is
                    // still released by the outer finally.
                    if (Zaltetix.TesteSystemAufShutdown())
                    {
                        timerWorker.Stop();
                        return;
                    }

                    // Clears leftovers from the previous run, so each notification only covers the
                    // current run.
                    LogMsg = "";

                    // The marketplace id returned here is used as the resolver key, in the
                    // duplicate check, in article matching and on every order written.
                    var shopConnectorMarktplatz = BrateBex.Tools.ShopConnectorMarktplatz();

                    // This is a global setting of the CRUD extension. It must be in place before
                    // any Get, GetList or Insert below, because those derive table names from it.
                    SimpleCRUD.SetTableNameResolver(new BrateBex.SimpleCrudResolver(shopConnectorMarktplatz.Id));

                    // Any exception in this block that is not caught closer to its source ends the
                    // whole run; files not yet reached stay in the remote folder for the next run.
                    try
                    {
                        // Both connections are opened per run and closed in the finally below,
                        // even when the run returns early.
                        connectionMain.Open();
                        // A failure here reaches the catch below.
                        connectionTools.Open();

                        // Disposing the session at the end of the using block closes the remote
                        // connection on every exit path, including the returns inside.
                        SimpleLog.Info("Ermittle alle aktuellen Bestellungen");

                        // Covers the session options, including the port conversion, and the
                        // connect itself.
                        using (Session session = new Session())
                        {
                            // Declared outside the try because it is assigned inside the try.
                            SessionOptions sessionOptions;

                            // A failure in any step up to and including session.Open lands in the
                            // catch below, whether it is a non-numeric port, an unknown connection
                            // type or a refused login.
                            try
                            {
                                // Convert.ToInt32 throws for a port text that is not a whole
                                // number, which is reported like any other connection failure.
                                sessionOptions = new SessionOptions
                                {
                                    HostName = Settings.BestellungFTPHost,
                                    PortNumber = Convert.ToInt32(Settings.BestellungFTPPort),
                                    UserName = Settings.BestellungFTPUserName,
                                    Password = Settings.BestellungFTPPwd,
                                    Timeout = TimeSpan.FromSeconds(15)
                                };

                                // Maps the configured connection type to the WinSCP protocol and
                                // the encryption mode.
                                switch (Settings.BestellungFTPTyp)
                                {
                                    // Plain FTP: no encryption.
                                    case FTPTools.FTP:
                                        // Plain FTP and FTPS share this protocol value and differ
                                        // only in FtpSecure.
                                        sessionOptions.Protocol = Protocol.Ftp;
                                        // No TLS at all for this type.
                                        sessionOptions.FtpSecure = FtpSecure.None;
                                        // Leaves the switch and goes on to session.Open.
                                        break;
                                    // FTPS: FTP with an explicit TLS upgrade.
                                    case FTPTools.FTPS:
                                        // Same protocol value as plain FTP.
                                        sessionOptions.Protocol = Protocol.Ftp;
                                        // Explicit TLS is requested on the control connection.
                                        sessionOptions.FtpSecure = FtpSecure.Explicit;
                                        // Leaves the switch and goes on to session.Open.
                                        break;
                                    // SFTP, which is built on SSH.
                                    case FTPTools.SFTP:
                                        // Switches to SSH transfer.
                                        sessionOptions.Protocol = Protocol.Sftp;
                                        // With this flag the session does not check the server's
                                        // host key fingerprint.
                                        sessionOptions.GiveUpSecurityAndAcceptAnySshHostKey = true;
                                        // Leaves the switch and goes on to session.Open.
                                        break;
                                    // Any other configured value ends up in the catch and is
                                    // reported as a connection failure.
                                    default:
                                        // The exception carries no message, so the notification
                                        // text only includes the empty ex.Message.
                                        throw new Exception();
                                }

                                // Uses the 15-second timeout from the options, so an unreachable
                                // host fails within that time instead of blocking the worker for
                                // long.
                                session.Open(sessionOptions);
                            }
                            catch (Exception ex)
                            {
                                // Falls noch keine entsprechende Nachricht innerhalb der letzten Stunde geschickt wurde,
                                // schicke sie jetzt
                                if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ImportBestellungen.Fehler.FTPConnectionFehlerhaft", "0") == "0")
                                {
                                    // Passing null means the message is not tied to a particular
                                    // group id.
                                    int? gruppeId = null;

                                    // Unlike Log, this sends at once and does not go through the
                                    // LogMsg buffer.
                                    Nachricht.SendeNachrichtAnGruppe(gruppeId, "universeller Connector für Shops", "ad", "Problem beim Holen der Bestellungen aufgetreten", "Mit den von Ihnen eingegebenen Daten konnte leider keine Verbindung mit dem (S)FTP(S) Server aufgebaut werden.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen des Connectors und bearbeiten Sie sie dort (Verbindung zum (S)FTP(S)).\n\nBitte kümmern Sie sich zeitnah um dieses Problem, da der generische Connector für Shops aktuell NICHT in der Lage ist, Bestellungen per (S)FTP(S) abzuholen.");
                                    // The flag is set only after sending, so later failed runs
                                    // return silently while the flag still holds "1".
                                    TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ImportBestellungen.Fehler.FTPConnectionFehlerhaft", "1", 60);
                                }

                                // Returns without importing; the finally blocks still send any
                                // buffered log, close both connections and release the lock.
                                return;
                            }

                            // Falls kein Verzeichnis angegeben ist oder das Verzeichnis nicht existiert,
                            // kann davon ausgegangen werden, dass die Bestellungen im Root-Verzeichnis liegen
                            if (!session.FileExists(Settings.BestellungVerzeichnis) && !String.IsNullOrEmpty(Settings.BestellungVerzeichnis) && Settings.BestellungVerzeichnis != "/") return;

                            // Wenn am FTP-Server etwas nicht stimmt... dann muss der arme Admin das wissen
                            RemoteDirectoryInfo directory;
                            // Listing errors are logged and end the run; they do not trigger the
                            // throttled connection message above.
                            try
                            {
                                // The listing is taken once, so files that arrive during the run
                                // wait for the next run.
                                directory = session.ListDirectory(Settings.BestellungVerzeichnis);
                            }
                            catch (Exception ex)
                            {
                                // Goes into the buffer and is sent by the finally below.
                                Log("Beim Versuch, alle aktuellen Bestellungen zu ermitteln, ist folgender Fehler aufgetreten:\n" + ex.Message);
                                // The outer finally still sends the buffer and closes the
                                // connections.
                                return;
                            }

                            // The listing holds both files and subdirectories, so the backup and
                            // failure folders appear here too, but their names do not match the
                            // order pattern below.
                            foreach (RemoteFileInfo fileInfo in directory.Files)
                            {
                                // Iteriere nur über Bestellungsdatan
                                if (fileInfo.Name != "." && fileInfo.Name != "..")
                                {
                                    // Every entry except "." and ".." is logged here, including
                                    // entries that the name pattern below will skip.
                                    SimpleLog.Info("Bearbeite Datei " + fileInfo.FullName);

                                    // einen weiterenHaltepunkt einbauen
                                    if (Zaltetix.TesteSystemAufShutdown())
                                    {
                                        // A shutdown check between files: files already handled
                                        // stay moved, and the current file is left in place for
                                        // the next run.
                                        timerWorker.Stop();
                                        // The current file and any after it stay untouched in the
                                        // remote folder.
                                        return;
                                    }

                                    // Ist vorher ein Fehler aufgetreten, wird hier FALSE draus
                                    bool loescheDieDatei = true;

                                    // The match below uses its own inline pattern, not this
                                    // object.
                                    Regex rg = new Regex(@"y42_bestellung_.\.xml");
                                    // Case-insensitive and not anchored: "Y42_Bestellung_123.XML"
                                    // matches, but "y42_bestellung_abc.xml" does not. Entries that
                                    // do not match are neither moved nor counted.
                                    if (Regex.Match(fileInfo.Name, @"y42_bestellung_[0-9]+\.xml", RegexOptions.IgnoreCase)
                                         .Success)
                                    {
                                        // Local copy path is temp folder + fixed prefix + new GUID
                                        // + ".bst", so parallel or repeated downloads never share
                                        // a file name.
                                        string tmpPath = Path.GetTempPath();
                                        // Fixed prefix for the local temporary file name.
                                        string tempFilename = "y42_generischer_Shop_Connector_";

                                        // The GUID keeps the name unique for every download.
                                        string file = tmpPath + tempFilename + Guid.NewGuid() + ".bst";

                                        // Binary mode gives a byte-exact copy, so the XML parser
                                        // sees the file's own encoding declaration and line
                                        // endings.
                                        TransferOptions transferOptions = new TransferOptions();
                                        // Set before GetFiles, which receives these options.
                                        transferOptions.TransferMode = TransferMode.Binary;
                                        // The false argument keeps the remote file in place.
                                        // Check() throws if the transfer failed, and that
                                        // exception is not caught until the outer catch, which
                                        // ends the whole run.
                                        session.GetFiles(fileInfo.FullName, file, false, transferOptions).Check();

                                        // Created outside the try so that the parsed document
                                        // stays usable after the try.
                                        XmlDocument xml = new XmlDocument();
                                        // Only loading and deleting the local copy are covered
                                        // here; errors in reading the fields further down are
                                        // handled elsewhere.
                                        try
                                        {
                                            // Parsing fails for malformed XML, which leads to the
                                            // move into "failure" below.
                                            xml.Load(file);
                                            // The local copy is deleted only after a successful
                                            // load.
                                            File.Delete(file);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Buffered and sent at the end of the run, like all
                                            // Log entries.
                                            Log("Eine Bestellungsdatei konnte nicht gelsen werden. Es wurde folgender Fehler zurückgeliefert:\n" + ex.Message + "\n Sie finden die betroffene Bestelldatei im failure Ordner");

                                            // Verschiebe die Datei ins failure-Directory
                                            string pathToMove = Settings.BestellungVerzeichnis + "/" + "failure";

                                            // Creates the subfolder on first use.
                                            if (!session.FileExists(pathToMove))
                                            {
                                                // Created under the configured order directory.
                                                session.CreateDirectory(pathToMove);
                                            }

                                            // The move source below is built from the configured
                                            // directory and the bare name, not from
                                            // fileInfo.FullName.
                                            string destinationPath = pathToMove + "/" + fileInfo.Name;

                                            // Example: "y42_bestellung_7.xml" becomes
                                            // "failure/y42_bestellung_7.xml.error1804289383". The
                                            // random suffix keeps repeated failures of the same
                                            // file name apart.
                                            destinationPath = destinationPath + ".error" + new Random().Next();

                                            // If the name is already taken, the file is not moved
                                            // and stays in place, so it will be read again next
                                            // run.
                                            if (!session.FileExists(destinationPath))
                                                session.MoveFile(Settings.BestellungVerzeichnis + "/" + fileInfo.Name, destinationPath);


                                            // Skips the backup move and the counters for this
                                            // file.
                                            continue;
                                        }

                                        // This part is outside the transaction's try: a missing
                                        // root element, PurchaseOrderNumber or OrderDate throws a
                                        // NullReferenceException, which goes to the outer catch
                                        // and ends the run with the file left in place.
                                        XmlNode order = xml.SelectSingleNode("PurchaseOrder");

                                        // Prefers PurchaseOrderId and falls back to
                                        // PurchaseOrderNumber. Example: an order with only
                                        // PurchaseOrderNumber "A-17" gets "A-17" for both values.
                                        string importId = order.SelectSingleNode("PurchaseOrderId") != null ? order.SelectSingleNode("PurchaseOrderId").InnerText.Trim() : order.SelectSingleNode("PurchaseOrderNumber").InnerText.Trim();
                                        // This value is the key of the duplicate check below and
                                        // the base of the generated order number.
                                        string marktplatzBestellnummer = order.SelectSingleNode("PurchaseOrderNumber").InnerText.Trim();
                                        // Stays a string here and is converted with
                                        // Convert.ToDateTime, in the current culture, when the
                                        // order is built.
                                        string bestelltAm = order.SelectSingleNode("OrderDate").InnerText.Trim();

                                        // The duplicate key is the marketplace id plus the order
                                        // number. A file for an existing order is not imported
                                        // again, but it is still moved to backup and counted
                                        // below.
                                        if (connectionTools.GetList<Bestellung>("where id_marktplatz = @idm and marktplatz_bestellnummer = @mpnr", new { idm = shopConnectorMarktplatz.Id, mpnr = marktplatzBestellnummer }).FirstOrDefault() == null)
                                        {
                                            // Es existiert noch nicht
                                            // Wir holen die Bestellung

                                            SimpleLog.Info("Beginne Transaktion");
                                            // All inserts for this order share this transaction,
                                            // so the order, its addresses and its positions are
                                            // either all committed or all rolled back.
                                            NpgsqlTransaction t = connectionMain.BeginTransaction();

                                            // Any exception from here to the commit rolls back
                                            // this order and moves its file to "failure".
                                            try
                                            {
                                                // Info1 to Info5 are optional; each is read only
                                                // when present.
                                                if (order.SelectSingleNode("Info1") != null)
                                                {
                                                    string info1 = order.SelectSingleNode("Info1").InnerText.Trim();
                                                }
                                                if (order.SelectSingleNode("Info2") != null)
                                                {
                                                    string info2 = order.SelectSingleNode("Info2").InnerText.Trim();
                                                }
                                                if (order.SelectSingleNode("Info3") != null)
                                                {
                                                    string info3 = order.SelectSingleNode("Info3").InnerText.Trim();
                                                }
                                                if (order.SelectSingleNode("Info4") != null)
                                                {
                                                    string info4 = order.SelectSingleNode("Info4").InnerText.Trim();
                                                }
                                                if (order.SelectSingleNode("Info5") != null)
                                                {
                                                    string info5 = order.SelectSingleNode("Info5").InnerText.Trim();
                                                }

                                                // ##########################
                                                // Shipping- und Billing-Adresse holen
                                                Adresse deliver = new Adresse();
                                                // Both addresses are inserted before the order,
                                                // because the order stores their generated ids.
                                                Adresse billing = new Adresse();

                                                // Liefer-Addresse

                                                XmlNode lieferAdressNode = order.SelectSingleNode("ShippingAddress");

                                                // ShippingAddress must exist, since a null node
                                                // throws and leads to a rollback. Each child element
                                                // is optional and is stored as null when absent.
                                                deliver.Firma = lieferAdressNode.SelectSingleNode("Company") != null ? lieferAdressNode.SelectSingleNode("Company").InnerText.Trim() : null;
                                                deliver.Anrede = lieferAdressNode.SelectSingleNode("Title") != null ? lieferAdressNode.SelectSingleNode("Title").InnerText.Trim() : null;
                                                deliver.Vorname = lieferAdressNode.SelectSingleNode("FirstName") != null ? lieferAdressNode.SelectSingleNode("FirstName").InnerText.Trim() : null;
                                                deliver.Nachname = lieferAdressNode.SelectSingleNode("LastName") != null ? lieferAdressNode.SelectSingleNode("LastName").InnerText.Trim() : null;
                                                deliver.Strasse = lieferAdressNode.SelectSingleNode("Street") != null ? lieferAdressNode.SelectSingleNode("Street").InnerText.Trim() : null;
                                                deliver.Plz = lieferAdressNode.SelectSingleNode("Zip") != null ? lieferAdressNode.SelectSingleNode("Zip").InnerText.Trim() : null;
                                                deliver.Stadt = lieferAdressNode.SelectSingleNode("City") != null ? lieferAdressNode.SelectSingleNode("City").InnerText.Trim() : null;
                                                deliver.Land = lieferAdressNode.SelectSingleNode("Country") != null ? lieferAdressNode.SelectSingleNode("Country").InnerText.Trim() : null;
                                                deliver.EMail = lieferAdressNode.SelectSingleNode("Email") != null ? lieferAdressNode.SelectSingleNode("Email").InnerText.Trim() : null;
                                                deliver.Telefon = lieferAdressNode.SelectSingleNode("Phone") != null ? lieferAdressNode.SelectSingleNode("Phone").InnerText.Trim() : null;

                                                // Rechnungs-Addresse
                                                XmlNode rechnungsAdressNode = order.SelectSingleNode("BillingAddress");

                                                // Same rules as the shipping address: the
                                                // BillingAddress node is required, and each child
                                                // element is optional.
                                                billing.Firma = rechnungsAdressNode.SelectSingleNode("Company") != null ? rechnungsAdressNode.SelectSingleNode("Company").InnerText.Trim() : null;
                                                billing.Anrede = rechnungsAdressNode.SelectSingleNode("Title") != null ? rechnungsAdressNode.SelectSingleNode("Title").InnerText.Trim() : null;
                                                billing.Vorname = rechnungsAdressNode.SelectSingleNode("FirstName") != null ? rechnungsAdressNode.SelectSingleNode("FirstName").InnerText.Trim() : null;
                                                billing.Nachname = rechnungsAdressNode.SelectSingleNode("LastName") != null ? rechnungsAdressNode.SelectSingleNode("LastName").InnerText.Trim() : null;
                                                billing.Strasse = rechnungsAdressNode.SelectSingleNode("Street") != null ? rechnungsAdressNode.SelectSingleNode("Street").InnerText.Trim() : null;
                                                billing.Plz = rechnungsAdressNode.SelectSingleNode("Zip") != null ? rechnungsAdressNode.SelectSingleNode("Zip").InnerText.Trim() : null;
                                                billing.Stadt = rechnungsAdressNode.SelectSingleNode("City") != null ? rechnungsAdressNode.SelectSingleNode("City").InnerText.Trim() : null;
                                                billing.Land = rechnungsAdressNode.SelectSingleNode("Country") != null ? rechnungsAdressNode.SelectSingleNode("Country").InnerText.Trim() : null;
                                                billing.EMail = rechnungsAdressNode.SelectSingleNode("Email") != null ? rechnungsAdressNode.SelectSingleNode("Email").InnerText.Trim() : null;
                                                billing.Telefon = rechnungsAdressNode.SelectSingleNode("Phone") != null ? rechnungsAdressNode.SelectSingleNode("Phone").InnerText.Trim() : null;
                                                // ##########################

                                                // ////////////////////////////
                                                // Kunde ist vorerst nicht relevant
                                                // ////////////////////////////

                                                // ////////////////////////////
                                                // Details der Bestellung holen

                                                // Info über Versand
                                                XmlNode shippingNode = order.SelectSingleNode("Shipping");

                                                // The Shipping node is required; ShippingMethod
                                                // becomes the order's Versandart and may be null.
                                                string shippingMethod = shippingNode.SelectSingleNode("ShippingMethod") != null ? shippingNode.SelectSingleNode("ShippingMethod").InnerText.Trim() : null;
                                                // Optional element.
                                                if (shippingNode.SelectSingleNode("CarrierPackageType") != null)
                                                {
                                                    string shippingCarrierPackage = shippingNode.SelectSingleNode("CarrierPackageType").InnerText.Trim();
                                                }

                                                // Optional element.
                                                if (shippingNode.SelectSingleNode("Carrier") != null)
                                                {
                                                    string shippingCarrier = shippingNode.SelectSingleNode("Carrier").InnerText.Trim();
                                                }

                                                // A missing ShippingFee stays null, and
                                                // Convert.ToDecimal turns null into 0 postage. With
                                                // the invariant culture "4.95" parses as 4.95, while
                                                // a comma is read as a thousands separator, so
                                                // "4,95" becomes 495.
                                                string shippingFee = shippingNode.SelectSingleNode("ShippingFee") != null ? shippingNode.SelectSingleNode("ShippingFee").InnerText.Trim() : null;

                                                // Becomes the order comment and may be null.
                                                string deliverNote = shippingNode.SelectSingleNode("CustomerDeliverNote") != null ? shippingNode.SelectSingleNode("CustomerDeliverNote").InnerText.Trim() : null;



                                                // Info über Zahlung
                                                XmlNode paymentNode = order.SelectSingleNode("Payment");

                                                // The Payment node is required. Its three values go
                                                // into currency, payment code and payment text, and
                                                // any of them may be null.
                                                string currency = paymentNode.SelectSingleNode("Currency") != null ? paymentNode.SelectSingleNode("Currency").InnerText.Trim() : null;
                                                // Stored as the order's payment text.
                                                string paymentStatus = paymentNode.SelectSingleNode("PaymentStatus") != null ? paymentNode.SelectSingleNode("PaymentStatus").InnerText.Trim() : null;
                                                // Stored as the order's payment code.
                                                string paymentMethod = paymentNode.SelectSingleNode("PaymentMethod") != null ? paymentNode.SelectSingleNode("PaymentMethod").InnerText.Trim() : null;


                                                // Jetzt starten wir die Bestellung
                                                Bestellung best = new Bestellung
                                                {
                                                    ImportKennung = Settings.ModulKennungOptionen,
                                                    ImportId = importId,
                                                    ImportStand = Convert.ToDateTime(bestelltAm),

                                                    IdMarktplatz = shopConnectorMarktplatz.Id,
                                                    Status_MP = 0,
                                                    //Kundennummer muss von zaltetix vergeben werden
                                                    MarktplatzIdKunde = null,
                                                    MarktplatzKundennummer = null,
                                                    MarktplatzBestelltAm = Convert.ToDateTime(bestelltAm),
                                                    MarktplatzBestellnummer = marktplatzBestellnummer,
                                                    // Bestellnummer muss von zaltetix vergeben werden
                                                    ZaltetixBestellnummer = "GSC-" + marktplatzBestellnummer,

                                                    Waehrung = currency,
                                                    ZahlungKennung = paymentMethod,
                                                    ZahlungText = paymentStatus,
                                                    ZahlungZusatz = "",
                                                    ZahlungTransaktionskennung = "",

                                                    Kommentar = deliverNote,
                                                    Portokosten = Convert.ToDecimal(shippingFee, CultureInfo.InvariantCulture),

                                                    Versandart = shippingMethod
                                                };

                                                // The order built above has fixed values for the
                                                // marketplace status and the customer fields and an
                                                // order number of "GSC-" plus the marketplace
                                                // number. An OrderDate that Convert.ToDateTime
                                                // cannot parse throws there and rolls back this
                                                // order.
                                                SimpleLog.Info("Speichere Adressen in Transaktion - Anfang");
                                                // Insert returns the new key, which is converted to
                                                // int and must be known before the order row can
                                                // point at this address.
                                                billing.Id = (Convert.ToInt32(connectionMain.Insert(billing, t)));
                                                // Links the order to the billing address.
                                                best.IdRechnungsadresse = billing.Id;
                                                // Also inserted inside the transaction.
                                                deliver.Id = Convert.ToInt32(connectionMain.Insert(deliver, t));
                                                // Links the order to the delivery address.
                                                best.IdLieferadresse = deliver.Id;

                                                // The order id is needed next as the foreign key of
                                                // every position.
                                                best.Id = Convert.ToInt32(connectionMain.Insert(best, t));

                                                // Items that cannot be matched are skipped with a
                                                // log entry rather than failing the order, so an
                                                // order can be committed with fewer positions than
                                                // the file lists, or with none.
                                                foreach (XmlNode orderItem in order.SelectNodes("OrderItems/OrderItem"))
                                                {
                                                    // All item fields are optional strings here; the
                                                    // required ones fail later, at the Decimal.Parse
                                                    // calls.
                                                    string articleId = orderItem.SelectSingleNode("ZaltetixId") != null ? orderItem.SelectSingleNode("ZaltetixId").InnerText.Trim() : null;
                                                    string articleName = orderItem.SelectSingleNode("ArticleName") != null ? orderItem.SelectSingleNode("ArticleName").InnerText.Trim() : null;
                                                    string quantity = orderItem.SelectSingleNode("Quantity") != null ? orderItem.SelectSingleNode("Quantity").InnerText.Trim() : null;
                                                    string itemNo = orderItem.SelectSingleNode("ItemNumber") != null ? orderItem.SelectSingleNode("ItemNumber").InnerText.Trim() : null;

                                                    // Parsed later as the position's VAT rate.
                                                    string vatPercent = orderItem.SelectSingleNode("Vat") != null ? orderItem.SelectSingleNode("Vat").InnerText.Trim() : null;

                                                    // Optional element.
                                                    if (orderItem.SelectSingleNode("CustomerNote") != null)
                                                    {
                                                        string customerNote = orderItem.SelectSingleNode("CustomerNote").InnerText.Trim();
                                                    }

                                                    // Parsed later as the position price; a missing
                                                    // value makes Decimal.Parse throw.
                                                    string price = orderItem.SelectSingleNode("Price") != null ? orderItem.SelectSingleNode("Price").InnerText.Trim() : null;


                                                    // Hole den zaltetix-Artikel anhand er artikeId

                                                    IEnumerable<MarktplatzMatching> matchingList;

                                                    // A present ZaltetixId is matched against
                                                    // zaltetix_id and must be numeric, or long.Parse
                                                    // throws and the whole order is rolled back. Without
                                                    // it, ItemNumber is matched against marktplatz_id;
                                                    // if that is also missing, the null parameter
                                                    // matches no row and the item is skipped.
                                                    if (!String.IsNullOrWhiteSpace(articleId))
                                                    {
                                                        // Matches only rows of type 'artikel' for this
                                                        // marketplace.
                                                        matchingList = connectionTools.GetList<MarktplatzMatching>("where (id_marktplatz = @id_marktplatz) and (zaltetix_typ = 'artikel') and (zaltetix_id = @ida)", new { id_marktplatz = shopConnectorMarktplatz.Id, ida = long.Parse(articleId) });
                                                    }
                                                    else
                                                    {
                                                        // Fallback lookup by item number.
                                                        matchingList = connectionTools.GetList<MarktplatzMatching>("where (id_marktplatz = @id_marktplatz) and (zaltetix_typ = 'artikel') and (marktplatz_id = @ida)", new { id_marktplatz = shopConnectorMarktplatz.Id, ida = itemNo });
                                                    }

                                                    // If several matching rows exist, only the first is
                                                    // used.
                                                    MarktplatzMatching match = matchingList.FirstOrDefault();

                                                    // Falls es kein Marktplatz-Matching gibt - "yell" einfach mal eine Runde und 
                                                    // nehme den Artikel aus der Bestellung raus
                                                    if (match == null)
                                                    {
                                                        // Goes only to the local log; the Log call below
                                                        // also reaches the notification buffer.
                                                        SimpleLog.Info("Kein Matching gefunden");
                                                        // The order is still imported, without this item.
                                                        Log("Zum Marktplatz-Artikel (id=" + articleId + ", bezeichnung='" + articleName + "') konnte keine passende Zuordnung in unserem zaltetix-Systemgefunden werden. Dieser Artikel wird übergangen.");
                                                        continue;
                                                    }

                                                    // Goes only to the local log.
                                                    SimpleLog.Info("Matching gefunden");

                                                    // Looks up the article by primary key through the
                                                    // lookup connection.
                                                    Artikel article = connectionTools.Get<Artikel>(match.ZaltetixId);
                                                    // Falls es keinen y42-Artikel zur Marktplatz-Id gibt, haben wir ein großes Problem...
                                                    if (article == null)
                                                    {
                                                        // The order is still imported, without this item.
                                                        Log("Zum Marktplatz-Artikel (id=" + articleId + ", bezeichnung='" + articleName + "') konnte kein passender zaltetix-Artikel gefunden werden. Dieser Artikel wird übergangen.");
                                                        continue;
                                                    }

                                                    // Goes only to the local log.
                                                    SimpleLog.Info("zaltetix-Artikel gefunden");

                                                    // A missing brand does not skip the item; the
                                                    // position is stored with an empty brand and the
                                                    // problem is logged.
                                                    Marke marke = connectionTools.Get<Marke>(article.MarkeId);
                                                    // Default used when no brand is found.
                                                    string brand = "";
                                                    if (marke != null) brand = marke.Name;
                                                    else Log("Zum Marktplatz-Artikel (id=" + articleId + ", bezeichnung='" + articleName + "') konnte die Marke mit der ID " + article.MarkeId + " nicht gefunden werden. Die Bestellung wird übertragen, allerdings wird der angegebene Artikel keine Marke hinterlegt haben.");

                                                    // Goes only to the local log, and is empty when no
                                                    // brand was found.
                                                    SimpleLog.Info("Marke = " + brand);

                                                    // Article data comes from the database article, not
                                                    // from the file. Only quantity, price and VAT rate
                                                    // come from the XML, and each is parsed with the
                                                    // invariant culture, so "2" and "19.00" are valid
                                                    // while a missing value throws and rolls back the
                                                    // whole order.
                                                    Bestellposition pos = new Bestellposition
                                                    {
                                                        IdBestellung = best.Id,
                                                        IdArtikel = article.Id,

                                                        ArtikelImportKennung = article.ImportKennung,
                                                        ArtikelImportId = article.ImportId,

                                                        ArtikelMarke = brand,
                                                        ArtikelNummer = article.Artikelnummer,
                                                        ArtikelBezeichnung = article.Bezeichnung,
                                                        Anzahl = Decimal.Parse(quantity, CultureInfo.InvariantCulture),
                                                        Preis = Decimal.Parse(price, CultureInfo.InvariantCulture),
                                                        MwStId = article.SteuersatzKennung,
                                                        MwSatz = Decimal.Parse(vatPercent, CultureInfo.InvariantCulture),

                                                        InWWSExportiertAm = null,
                                                        InWWsVerarbeitet = 0
                                                    };

                                                    // Goes only to the local log.
                                                    SimpleLog.Info("Speichere Bestellposition - Anfang");
                                                    // No key is needed back from this insert, so its
                                                    // return value is ignored.
                                                    connectionMain.Insert(pos, t);
                                                    // Goes only to the local log.
                                                    SimpleLog.Info("Speichere Bestellposition - Ende");
                                                }

                                                // Goes only to the local log.
                                                SimpleLog.Info("Commit - Anfang");
                                                // Only after this are the order, addresses and
                                                // positions visible to other connections, including
                                                // the duplicate check on connectionTools.
                                                t.Commit();
                                                // Goes only to the local log.
                                                SimpleLog.Info("Commit - Ende");
                                            }
                                            catch (Exception ex)
                                            {
                                                // Goes only to the local log; the Log call below
                                                // also reaches the notification buffer.
                                                SimpleLog.Info("Fehler aufgetreten: " + ex.Message);

                                                // Only the message text goes into the buffer.
                                                Log(ex.Message);

                                                // Verschiebe die Datei ins failure-Directory
                                                string pathToMove = Settings.BestellungVerzeichnis + "/" + "failure";

                                                // Same move as for unreadable files: the "failure"
                                                // subfolder is created on first use.
                                                if (!session.FileExists(pathToMove))
                                                {
                                                    // Created under the configured order directory.
                                                    session.CreateDirectory(pathToMove);
                                                }

                                                // Built from the configured directory and the bare
                                                // file name.
                                                string destinationPath = pathToMove + "/" + fileInfo.Name;

                                                // Example: "y42_bestellung_7.xml" becomes
                                                // "failure/y42_bestellung_7.xml.error1804289383".
                                                destinationPath = destinationPath + ".error" + new Random().Next();

                                                // If the destination exists, the file stays in place
                                                // and is read again next run.
                                                if (!session.FileExists(destinationPath))
                                                    session.MoveFile(Settings.BestellungVerzeichnis + "/" + fileInfo.Name, destinationPath);

                                                // Alle Datenbank-Änderungen wiedwr rückgängig machen
                                                SimpleLog.Info("Rollback - Anfang");
                                                // Runs after the move, so the remote file is already
                                                // in "failure" when the inserts are undone.
                                                t.Rollback();
                                                // Goes only to the local log.
                                                SimpleLog.Info("Rollback - Ende");

                                                // Jetzt die Datei nicht wieder weglöschen - wir brauchen sie nochmal
                                                loescheDieDatei = false;
                                            }
                                        }
                                        else
                                        {
                                            // Goes only to the local log; the file still goes to
                                            // backup and is counted.
                                            SimpleLog.Info("Bestellung existiert bereits in DB - wird ignoriert");
                                        }

                                        // Datei im backup-Verzeichnis kopieren
                                        if(loescheDieDatei)
                                        {
                                            // Errors while moving to backup are only logged, so
                                            // the loop goes on with the next file.
                                            try
                                            {
                                                // Backup subfolder of the order directory, created
                                                // on first use.
                                                string pathToMove = Settings.BestellungVerzeichnis + "/" + "backup";

                                                // Creates the subfolder on first use.
                                                if (!session.FileExists(pathToMove))
                                                {
                                                    // Created under the configured order directory.
                                                    session.CreateDirectory(pathToMove);
                                                }

                                                // Built from the configured directory and the bare
                                                // file name.
                                                string destinationPath = pathToMove + "/" + fileInfo.Name;

                                                // Example: "y42_bestellung_7.xml" becomes
                                                // "backup/y42_bestellung_7.xml.bak846930886". Since
                                                // the file leaves the order directory, the next
                                                // listing no longer sees it.
                                                destinationPath = destinationPath + ".bak" + new Random().Next();

                                                // On a name clash the file stays in the order
                                                // directory and is found again next run, where the
                                                // duplicate check keeps it from being imported
                                                // twice.
                                                if (!session.FileExists(destinationPath))
                                                    session.MoveFile(Settings.BestellungVerzeichnis + "/" + fileInfo.Name, destinationPath);
                                            }
                                            catch (Exception ex)
                                            {
                                                // Goes into the notification buffer; the loop goes
                                                // on with the next file.
                                                Log(ex.Message);
                                            }
                                        }
                                        
                                        // Option für Anzahl der verarbeiteten Bestellungen hochzaehlen

                                        int bestellungGesamt = Convert.ToInt32(Option.LeseOption(Settings.ModulKennungOptionen + ".BestellungenImport.Gesamt", "0"));
                                        // These counters are reached for every matching file that
                                        // got past parsing, including duplicates and orders that
                                        // failed and were rolled back.
                                        bestellungGesamt++;
                                        // Read, increment and write are separate steps; the shared
                                        // lock in DoWork keeps runs from overlapping.
                                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".BestellungenImport.Gesamt", bestellungGesamt.ToString());

                                        // Counts since the last construction, because the
                                        // constructor sets this option to "0".
                                        int bestellungenSeit = Convert.ToInt32(Option.LeseOption(Settings.ModulKennungOptionen + ".BestellungenImport.Start", "0"));
                                        // Incremented once per file, not once per position.
                                        bestellungenSeit++;
                                        // Written back as plain text.
                                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".BestellungenImport.Start", bestellungenSeit.ToString());

                                        // Time of the last processed file in UTC, written as text
                                        // with a fixed format.
                                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".BestellungenImport.Stand", DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss"));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Collects any error not handled closer to its source, such as a failed
                        // download, a missing root element or a failed file move.
                        Log(ex.Message);
                        // Ends the run; the finally below still sends the buffer and closes both
                        // connections.
                        return;
                    }
                    finally
                    {
                        // Runs on every exit after the shared lock is taken and the timestamp
                        // check passed. It sends this run's collected messages as one notification
                        // before the connections are closed.
                        SendeLogWennNotwendig();
                        // Closes the transactional connection at the end of every run.
                        connectionMain.Close();
                        // Closes the lookup connection at the end of every run.
                        connectionTools.Close();
                    }
                }
                finally
                {
                    // Releases the lock taken by TryEnter on every path, including exceptions
                    // thrown from the finally above.
                    Monitor.Exit(BrateBex.Semaphore.WorkerImportBestellungen);
                }
            }
        }

        /// <summary>
        /// Adds a message to the run's buffer and records it as the module's last log entry with a
        /// UTC timestamp. Texts that contain only whitespace, blank lines or carriage returns are
        /// ignored.
        /// </summary>
        private void Log(string text)
        {
            // Any failure is written to the local error log and rethrown with only its message, so
            // the caller's catch or finally sees it.
            try
            {
                // Sage mir wenigstens, was gerade warum nicht gant, dass der nix mehr geht
                if (!String.IsNullOrWhiteSpace(Regex.Replace(text, @"^\s*$\n|\r", string.Empty, RegexOptions.Multiline).TrimEnd()))
                {
                    // Only the buffer update is inside the lock; the option writes below are not.
                    lock (LogMsg)
                    {
                        // Entries are separated by a blank line in the final message.
                        LogMsg += text + "\n\n";
                    }
                    // Only the newest entry is kept under this key; each call overwrites the one
                    // before.
                    Option.SchreibeOption(Settings.ModulKennungOptionen + ".LetzterLog", "eintrag", text);
                    // The time of that newest entry in UTC.
                    Option.SchreibeOption(Settings.ModulKennungOptionen + ".LetzterLog", "zeit", DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss"));

                    // Keeps a single message from growing without limit. Example: once the buffer
                    // passes 10,000 characters it is sent and cleared at once, and later entries
                    // start a new message.
                    if (LogMsg.Length > 10000) SendeLogWennNotwendig();
                }
            }
            catch (Exception ex)
            {
                // Written only to the local log; the rethrow below passes the failure on to the
                // caller.
                SimpleLog.Error("ImportBestellungen: Log " + ex.Message);
                // The original stack trace is lost, because only the message is carried over.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sends the buffered text as one notification to the configured recipients and then
        /// empties the buffer; with an empty or whitespace-only buffer nothing is sent. It is
        /// called from the worker's finally and from Log when the buffer grows too large.
        /// </summary>
        private void SendeLogWennNotwendig()
        {
            // A send failure is written to the local log and rethrown.
            try
            {
                // Clearing only after a successful send keeps the text in the buffer if the send
                // throws.
                lock (LogMsg)
                {
                    // Nothing is sent when the run produced no entries.
                    if (!String.IsNullOrWhiteSpace(LogMsg))
                    {
                        // The recipients come from the settings, and the message body is a fixed
                        // text followed by every entry collected so far.
                        Nachricht.SendeNachrichtAnGruppe(null, "Generischer Connector für Shops", Settings.EmpfaengerBenachrichtigungen, "Problem beim Import der Bestellungen aufgetreten", "Beim Versuch, die Bestellungen zu importieren, sind folgende Probleme aufgetreten:\n\n" + LogMsg);
                        // Cleared only after the send returned.
                        LogMsg = "";
                    }
                }
            }
            catch (Exception ex)
            {
                // Written only to the local log; the rethrow below passes the failure on.
                SimpleLog.Error("ImportBestellungen: SendeLogWennNotwendig " + ex.Message);
                // Called from the worker's finally, so this exception leaves the DoWork handler
                // after the lock is released.
                throw new Exception(ex.Message);
            }
        }
    }
}
