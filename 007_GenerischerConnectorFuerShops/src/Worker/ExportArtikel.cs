/*
 * A DispatcherTimer polls every five seconds and starts a BackgroundWorker whose run exports the
 * marketplace's priced articles as a CSV feed over FTP, FTPS or SFTP. A run passes its gates in
 * order: a shared monitor lock, the stored last-export time plus the configured interval, a
 * shutdown check, and the presence of server credentials. It then loads prices, stock, articles
 * and matching rows, decides whether anything changed, passes every article through the user's
 * compiled script, writes a temporary CSV and uploads it. Only after that does it record the
 * exported stand in the matching table. Problems collect in LogMsg through Log and are mailed once
 * at the end of the run by SendeLogWennNotwendig.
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
using CsvHelper;
using CSScriptLibrary;
using Dapper;
using GenerischerConnectorFuerShops.BrateBex;
using GenerischerConnectorFuerShops.LorreTia;
using GenerischerConnectorFuerShops.Models;
using Npgsql;
using WinSCP;
using brideTor;
using brideTor.Models.Std;

namespace GenerischerConnectorFuerShops.Worker
{
    /// <summary>
    /// Schreibt die Artikel des Marktplatzes (mit Preis aus dessen Preisliste und Bestand aus dessen Lager)
    /// als Feed y42_artikel.csv (eine Zeile je Artikel, Spalten = Felder von GenerischerArtikelExport)
    /// in das Artikel-Verzeichnis des (S)FTP(S)-Servers. Der Feed wird nur neu geschrieben, wenn ein Artikel
    /// neuer ist als sein Stand in der Matching-Tabelle, neu hinzukam oder weggefallen ist.
    /// </summary>
    class ExportArtikel
    {
        /// <summary>
        /// Only schedules runs; the export itself happens on the BackgroundWorker's thread, so a
        /// long upload does not block the dispatcher.
        /// </summary>
        private readonly DispatcherTimer timerWorker = new DispatcherTimer();
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

        /// <summary>
        /// Collects every problem of one run so that at most one notification goes out per run; it
        /// is emptied at the start of each run and after sending.
        /// </summary>
        private string LogMsg { get; set; } = "";

        public ExportArtikel()
        {
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Start", "0");

            timerWorker.Tick += DispatcherTimer_Tick;
            timerWorker.Interval = new TimeSpan(0, 0, 5);
            timerWorker.Start();

            Worker.DoWork += Worker_DoWorkAsync;
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // A tick that arrives while a run is still busy is dropped rather than queued, so runs
            // never overlap within this instance.
            if (!Worker.IsBusy)
            {
                Worker.RunWorkerAsync();
            }
        }

        private void Worker_DoWorkAsync(object sender, DoWorkEventArgs e)
        {
            // TryEnter does not wait: if the lock object is already held, this tick does nothing
            // and the next tick tries again.
            if (Monitor.TryEnter(BrateBex.Semaphore.WorkerExportArtikel))
            {
                try
                {
                    try
                    {
                        // Throttle: with an interval of 3600 seconds and a last export at 10:00,
                        // runs before 11:00 return here. The new time is stored before any work,
                        // so a failed run still waits a full interval. Any parse or option error
                        // ends the run.
                        if (DateTime.Parse(Option.LeseOption(Settings.ModulKennungOptionen + ".ExportArtikel.LetzterExport", "31-12-1970 00:00:00")).AddSeconds(Settings.TimerExportArtikel) > DateTime.UtcNow) return;
                        else Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikel.LetzterExport", DateTime.UtcNow.ToString());
                    }
                    catch { return; }

                    // On shutdown the timer is stopped, so no further runs are started by this
                    // instance.
                    if (Zaltetix.TesteSystemAufShutdown())
                    {
                        timerWorker.Stop();
                        return;
                    }

                    // Ohne Zugangsdaten ist kein Artikel-Server eingerichtet (wie im Einstellungsdialog)
                    if (string.IsNullOrWhiteSpace(Settings.ArtikelFTPUserName) && string.IsNullOrWhiteSpace(Settings.ArtikelFTPPwd)) return;

                    // Clears messages left from an earlier run before new ones are collected.
                    LogMsg = "";
                    // A GUID makes the temporary file name unique per run; the finally block
                    // deletes it on every path, including the early returns where it was never
                    // created.
                    string datei = Path.Combine(Path.GetTempPath(), "y42_generischer_Shop_Connector_" + Guid.NewGuid() + ".csv");

                    try
                    {
                        var mp = BrateBex.Tools.ShopConnectorMarktplatz();
                        // The resolver is set on SimpleCRUD globally, so every later GetList,
                        // Insert and Update in this run uses the table names for this
                        // marketplace's id.
                        SimpleCRUD.SetTableNameResolver(new SimpleCrudResolver(mp.Id));

                        using (var connection = new NpgsqlConnection(DB.ConnectionString))
                        {
                            // Artikel des Marktplatzes = Artikel mit Preis in seiner Preisliste (Preis der kleinsten Staffel)
                            var preise = connection.GetList<ArtikelPreislisteR>("where id_preisliste = @idp and preis is not null", new { idp = mp.PreislisteId })
                                .GroupBy(p => p.IdArtikel).ToDictionary(g => g.Key, g => g.OrderBy(p => p.Anzahl).First());
                            // Only the first row per article is used if an article has several
                            // stock rows in the same warehouse; articles without a row get stock 0
                            // below.
                            var bestaende = connection.GetList<ArtikelLagerR>(new { IdLager = mp.LagerId })
                                .GroupBy(l => l.IdArtikel).ToDictionary(g => g.Key, g => g.First().Bestand);
                            // Uses the same filter as the price query above, so every listed
                            // article has an entry in preise, and the list is ordered by id so
                            // that feed[i] later matches artikelListe[i].
                            var artikelListe = connection.GetList<Artikel>("where id in (select id_artikel from std.artikel_preislisten_r where id_preisliste = @idp and preis is not null) order by id", new { idp = mp.PreislisteId }).ToList();
                            // Keyed by article id; duplicate matching rows collapse to the first
                            // one.
                            var matching = connection.GetList<MarktplatzMatching>(new { IdMarktplatz = mp.Id, ZaltetixTyp = "artikel" })
                                .GroupBy(m => m.ZaltetixId).ToDictionary(g => g.Key, g => g.First());

                            // An article counts as changed when it has no matching row, is flagged
                            // as not in the marketplace, or its stored stand is not at least its
                            // current data stand.
                            var geaendert = artikelListe.Where(a => !matching.ContainsKey(a.Id) || matching[a.Id].ImMarktplatz == 0 || !(matching[a.Id].ZaltetixStand >= a.StandDaten)).ToList();
                            // Removed means previously exported (flag 1) but no longer priced in
                            // the list; such articles are simply left out of the new feed.
                            var entfernt = matching.Values.Where(m => m.ImMarktplatz == 1 && !preise.ContainsKey(m.ZaltetixId)).ToList();
                            // Publishes the number of pending articles so it can be displayed
                            // before the export finishes.
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelExport.Queue.Anz", geaendert.Count.ToString());
                            // Nothing new and nothing removed: the run stops before the script is
                            // compiled and before any file or connection is made.
                            if (geaendert.Count == 0 && entfernt.Count == 0) return;

                            // Jeden Artikel durch das Feed-Skript des Anwenders schicken
                            dynamic skript = CSScript.Evaluator.LoadCode(Skripte.HEADER_EXPORTFEED + Settings.ScriptGenerischerConnectorFuerShopsExportArtikelFeed + Skripte.FOOTER_EXPORTFEED);
                            // Holds every priced article, not only the changed ones, because the
                            // remote file is always replaced as a whole.
                            var feed = new List<GenerischerArtikelExport>();
                            int zaehler = 0;
                            foreach (Artikel artikel in artikelListe)
                            {
                                var export = new GenerischerArtikelExport
                                {
                                    ZaltetixId = artikel.Id.ToString(),
                                    ArtikelNummer = artikel.Artikelnummer,
                                    GTIN = artikel.Gtin,
                                    Bezeichnung = artikel.Bezeichnung,
                                    Preis = preise[artikel.Id].Preis.Value,
                                    MwSt = artikel.Steuersatz.ToString(CultureInfo.InvariantCulture),
                                    Beschreibung = artikel.Langtext,
                                    Zusatz = artikel.Zusatz,
                                    Bestand = bestaende.ContainsKey(artikel.Id) ? bestaende[artikel.Id] : 0,
                                    ReferenzPreis = preise[artikel.Id].ReferenzPreis ?? 0,
                                    ArtikelgruppeKennung = artikel.ArtikelgruppeKennung,
                                    ArtikelnummerHersteller = artikel.ArtikelnummerHersteller
                                };
                                // The script receives a 1-based counter, the article and the
                                // prefilled export, and its return value is what goes into the
                                // feed, so it may change or replace the object.
                                feed.Add(skript.BearbeiteArtikel(++zaehler, artikel, export));
                            }
                            // The script's own log text is passed through Log, so blank script
                            // output triggers no notification.
                            Log((string)skript.LogMsg ?? "");

                            // The file is written and closed before the upload starts;
                            // InvariantCulture keeps a dot as decimal separator, and WriteRecords
                            // emits a header row from the record properties.
                            using (var writer = new StreamWriter(datei))
                            using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
                            {
                                csv.WriteRecords(feed);
                            }

                            using (Session session = new Session())
                            {
                                var sessionOptions = new SessionOptions
                                {
                                    HostName = Settings.ArtikelFTPHost,
                                    PortNumber = Convert.ToInt32(Settings.ArtikelFTPPort),
                                    UserName = Settings.ArtikelFTPUserName,
                                    Password = Settings.ArtikelFTPPwd,
                                    Timeout = TimeSpan.FromSeconds(15)
                                };
                                try
                                {
                                    switch (Settings.ArtikelFTPTyp)
                                    {
                                        case FTPTools.FTP:
                                            sessionOptions.Protocol = Protocol.Ftp;
                                            sessionOptions.FtpSecure = FtpSecure.None;
                                            break;
                                        case FTPTools.FTPS:
                                            sessionOptions.Protocol = Protocol.Ftp;
                                            sessionOptions.FtpSecure = FtpSecure.Explicit;
                                            break;
                                        case FTPTools.SFTP:
                                            sessionOptions.Protocol = Protocol.Sftp;
                                            sessionOptions.GiveUpSecurityAndAcceptAnySshHostKey = true;
                                            break;
                                        default:
                                            // An unknown protocol value is handled like a failed
                                            // connection by the catch below.
                                            throw new Exception("Für den Artikel-Server ist kein Protokoll eingestellt.");
                                    }
                                    session.Open(sessionOptions);
                                }
                                catch (Exception ex)
                                {
                                    // wie beim Bestellimport: höchstens einmal je Stunde melden
                                    if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ExportArtikel.Fehler.FTPConnectionFehlerhaft", "0") == "0")
                                    {
                                        Log("Mit den von Ihnen eingegebenen Daten konnte keine Verbindung mit dem (S)FTP(S) Server für den Artikel-Feed aufgebaut werden.\n\n" + ex.Message);
                                        TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ExportArtikel.Fehler.FTPConnectionFehlerhaft", "1", 60);
                                    }
                                    // Returning here leaves the matching table untouched, so the
                                    // same articles still count as changed and are exported again
                                    // on a later run.
                                    return;
                                }
                                // Check throws if the transfer failed, which skips the matching
                                // update below. TrimEnd avoids a double slash, e.g. "/feeds/"
                                // becomes "/feeds/y42_artikel.csv".
                                session.PutFiles(datei, Settings.ArtikelVerzeichnis.TrimEnd('/') + "/y42_artikel.csv", false, new TransferOptions { TransferMode = TransferMode.Binary }).Check();
                            }

                            // Übertragenen Stand in der Matching-Tabelle festhalten
                            for (int i = 0; i < artikelListe.Count; i++)
                            {
                                Artikel artikel = artikelListe[i];
                                // Articles without a matching row get a new one with Id 0, which
                                // the check below turns into an insert instead of an update.
                                if (!matching.TryGetValue(artikel.Id, out MarktplatzMatching m))
                                    m = new MarktplatzMatching { IdMarktplatz = mp.Id, ZaltetixTyp = "artikel", ZaltetixId = artikel.Id };
                                m.ZaltetixStand = artikel.StandDaten;
                                // Stores the article number as returned by the script, relying on
                                // feed and artikelListe having the same order and length.
                                m.MarktplatzId = feed[i].ArtikelNummer;
                                m.ImMarktplatz = 1;
                                if (m.Id == 0) connection.Insert(m);
                                else connection.Update(m);
                            }
                            foreach (MarktplatzMatching m in entfernt)
                            {
                                m.ImMarktplatz = 0;
                                connection.Update(m);
                            }

                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelExport.Queue.Anz", "0");
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.ArtikelAnz", feed.Count.ToString());
                            // Gesamt adds only the changed articles, not the whole feed size, to
                            // the persisted total.
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Gesamt", (Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Gesamt", "0")) + geaendert.Count).ToString());
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Start", (Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Start", "0")) + geaendert.Count).ToString());
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikelFeed.Stand", DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss"));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any database, script, CSV or transfer error ends up here and is mailed
                        // with the other messages in the finally block.
                        Log("Der Artikel-Feed konnte nicht übertragen werden:\n" + ex.Message);
                    }
                    finally
                    {
                        File.Delete(datei);
                        SendeLogWennNotwendig();
                    }
                }
                finally
                {
                    Monitor.Exit(BrateBex.Semaphore.WorkerExportArtikel);
                }
            }
        }

        private void Log(string text)
        {
            // Text that is blank once empty lines and carriage returns are removed is ignored,
            // e.g. "\r\n  \n".
            if (!String.IsNullOrWhiteSpace(Regex.Replace(text, @"^\s*$\n|\r", string.Empty, RegexOptions.Multiline).TrimEnd()))
            {
                // Appended with a blank line in between so that several messages stay apart in the
                // mail.
                LogMsg += text + "\n\n";
                // Besides collecting it for the mail, the last entry and its UTC time are stored
                // as options.
                Option.SchreibeOption(Settings.ModulKennungOptionen + ".LetzterLog", "eintrag", text);
                Option.SchreibeOption(Settings.ModulKennungOptionen + ".LetzterLog", "zeit", DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss"));
            }
        }

        private void SendeLogWennNotwendig()
        {
            if (!String.IsNullOrWhiteSpace(LogMsg))
            {
                // Sent once per run with all collected messages; the first argument is passed as
                // null.
                Nachricht.SendeNachrichtAnGruppe(null, "Generischer Connector für Shops", Settings.EmpfaengerBenachrichtigungen, "Problem beim Export der Artikel aufgetreten", "Beim Versuch, den Artikel-Feed zu exportieren, sind folgende Probleme aufgetreten:\n\n" + LogMsg);
                LogMsg = "";
            }
        }
    }
}
