/*
 * Keeps the std.artikel_bilder table in step with the image files stored under a configured root
 * folder. Only subfolders whose name equals a supplier's kennung are scanned. A DispatcherTimer
 * ticks every five seconds and starts a BackgroundWorker. The worker's DoWork takes a shared
 * monitor, allows at most one run per 30 minutes through a stored option, opens two database
 * connections and calls HandleBilder. HandleBilder marks all rows unprocessed, maps each image
 * file to an article through GetArtikelIdByBildName, shrinks oversized images, renames files that
 * are not images, inserts or updates rows and then deletes rows no file claimed. Problems are
 * collected by Log and sent as one group message after the run.
 */
using Dapper;
using ImageMagick;
using Npgsql;
using SystemDienste.SDTools;
using System;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using brideTor;
using brideTor.Models.Std;

namespace SystemDienste.Worker
{
    internal class BilderDienst
    {
        /// <summary>
        /// Only exists while waiting for the root option to be set; it is stopped and set to null
        /// once the service has started.
        /// </summary>
        private DispatcherTimer DispatcherTimerTest { get; set; }
        /// <summary>
        /// Drives the real work every five seconds once StarteDienste has run; it is stopped when a
        /// shutdown is detected during a file scan.
        /// </summary>
        private readonly DispatcherTimer timerWorker = new DispatcherTimer();
        /// <summary>
        /// IsBusy on this worker keeps a tick from starting a second run while one is still in
        /// progress.
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();
        /// <summary>
        /// Both connections are opened at the start of each run and closed in its finally block.
        /// Two are needed because an Npgsql connection allows only one open data reader, and
        /// HandleBilder issues commands while readers are open on connectionMain.
        /// </summary>
        private readonly NpgsqlConnection connectionMain = new NpgsqlConnection(DB.ConnectionString);
        private readonly NpgsqlConnection connectionTools = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// Problem text gathered during a run through Log and sent by SendeLogWennNotwendig; reset
        /// to empty at the start of each run.
        /// </summary>
        private string LogMsg { get; set; } = "";

        /// <summary>
        /// Starts work at once when a root folder is configured. Otherwise only the ten-minute
        /// check runs, so the service starts later, without a restart, once the option is set.
        /// </summary>
        public BilderDienst()
        {
            if (DienstBenoetigt())
            {
                SimpleLog.Info("StarteDienste", true);
                StarteDienste();
            }
            else
            {
                SimpleLog.Info("Teste, ob Dienste benötigt werden", true);
                TesteObDienstBenoetigtWird();
            }
        }

        /// <summary>
        /// Only checks that the root option is not blank; whether the folder exists is checked on
        /// each run in HandleBilder.
        /// </summary>
        private bool DienstBenoetigt()
        {
            return !string.IsNullOrWhiteSpace(Option.LeseOption("StammdatenVerwaltung.Einstellungen.Bilder", "root", ""));
        }

        /// <summary>
        /// es wird ein Timer gestartet, der im 10Minuten-Takt testet, ob der Dienst benötigt wird
        /// </summary>
        private void TesteObDienstBenoetigtWird()
        {
            DispatcherTimerTest = new DispatcherTimer();
            DispatcherTimerTest.Tick += DispatcherTimerTest_Tick;
            DispatcherTimerTest.Interval = new TimeSpan(0, 10, 0);
            DispatcherTimerTest.Start();
        }

        /// <summary>
        /// Once the option is present, the worker timer is started and this timer is stopped and
        /// dropped, so this path calls StarteDienste just once.
        /// </summary>
        private void DispatcherTimerTest_Tick(object sender, EventArgs e)
        {
            if (DienstBenoetigt())
            {
                StarteDienste();
                DispatcherTimerTest.Stop();
                DispatcherTimerTest = null;
            }
        }

        /// <summary>
        /// The DoWork handler is attached after the timer starts, but DispatcherTimer ticks are
        /// delivered through this thread's dispatcher, so no tick can arrive before this method
        /// returns.
        /// </summary>
        private void StarteDienste()
        {
            timerWorker.Tick += DispatcherTimerDienst_Tick;
            timerWorker.Interval = new TimeSpan(0, 0, 5);
            timerWorker.Start();

            Worker.DoWork += Worker_DoWork;
        }

        private void DispatcherTimerDienst_Tick(object sender, EventArgs e)
        {
            // A tick that comes while a run is still busy is dropped, not queued.
            if (!Worker.IsBusy)
            {
                Worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on a BackgroundWorker thread-pool thread, so the long file scan does not block the
        /// dispatcher thread that raises the timer ticks.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // TryEnter does not wait. If another holder owns SDTools.Semaphore.WorkerBilder, this
            // call does nothing, and Exit in the outer finally is only reached after a successful
            // enter.
            if (Monitor.TryEnter(SDTools.Semaphore.WorkerBilder))
            {
                try
                {
                    try
                    {
                        try
                        {
                            // The last start time is stored with DateTime.UtcNow.ToString() and
                            // read back with DateTime.Parse, both in the current culture. A run
                            // proceeds only when that time is at least 1800 seconds old. For
                            // example, a last run at 10:00 checked at 10:20 gives 10:30 > 10:20,
                            // so the method returns. Returning here still passes through the
                            // finally below.
                            if (DateTime.Parse(Option.LeseOption("SystemDienste.BilderDienst.LetzterLauf", "31-12-1970 00:00:00")).AddSeconds(1800) > DateTime.UtcNow)
                            {
                                return;
                            }
                            // The start time is written before the work, so a run that fails still
                            // counts and the next attempt waits another 30 minutes.
                            Option.SchreibeOption("SystemDienste.BilderDienst.LetzterLauf", DateTime.UtcNow.ToString());
                        }
                        catch
                        {
                            // Any error while reading, parsing or writing the option skips this
                            // run entirely.
                            return;
                        }
                        SimpleLog.Info("Starte Worker Bilderdienst", true);
                        connectionMain.Open();
                        connectionTools.Open();
                        // Cleared before the work so that only this run's problems are sent.
                        LogMsg = "";
                        // HandleBilder is skipped when Zaltetix.TesteSystemAufShutdown returns
                        // true; the run's start time stays recorded.
                        if (!Zaltetix.TesteSystemAufShutdown())
                        {
                            HandleBilder();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors not caught inside HandleBilder end the run but are only logged
                        // here; the timer keeps ticking and later runs are attempted.
                        SimpleLog.Log(ex, true);
                    }
                    finally
                    {
                        // Runs on every path after the monitor was taken, including the early
                        // returns above, so collected messages are sent even when the run failed.
                        SendeLogWennNotwendig();
                        connectionMain.Close();
                        connectionTools.Close();
                    }
                }
                finally
                {
                    Monitor.Exit(SDTools.Semaphore.WorkerBilder);
                }
            }
        }

        /// <summary>
        /// dienstbezogene Ab-Ex
        /// </summary>
        private void HandleBilder()
        {
            try
            {
                SimpleLog.Info("Starte HandleBilder", true);
                string root = Option.LeseOption("StammdatenVerwaltung.Einstellungen.Bilder", "root", "");
                // A missing folder ends the run before the rows are reset, so existing rows are
                // kept rather than deleted as orphans.
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                {
                    // The group message is sent only while the stored flag reads "0" (its
                    // default). The flag is then set to "1" with the value 60, so the message is
                    // not repeated on every run while the flag holds.
                    if (TempDaten.LeseDaten("SystemDienste.Artikelbilder.Fehler", "root_nicht_vorhanden", "0") == "0")
                    {
                        Nachricht.SendeNachrichtAnGruppe(null, "Systemdienste", "ad", "Problem beim Überprüfen der Artikelbilder auf Änderungen aufgetreten", "Der von Ihnen in der Stammdatenverwaltung angegebene Stamm-Ordner für Ihre Artikelbilder konnte nicht gefunden werden.\n\nBitte überprüfen Sie diese Angabe bzw. ob dieser Ordner erreichbar ist.\n\nBitte kümmern Sie sich zeitnah um dieses Problem, da die System-Dienste aktuell NICHT in der Lage sind Artikel-Bilder zu beachten.Dies wirkt sich auch auf Schnittstellen zu anderen Sytemen aus.");
                        TempDaten.SchreibeDaten("SystemDienste.Artikelbilder.Fehler", "root_nicht_vorhanden", "1", 60);
                    }
                    return;
                }

                // The limit option is given in megabytes with a default of "1". An unparsable
                // value gives 99999 MB, so almost no file counts as too large. For example, "2"
                // becomes 2 * 1024 * 1024 = 2097152 bytes.
                decimal maxBildSize;
                string maxGroesseInMB = Option.LeseOption("StammdatenVerwaltung.Einstellungen.Bilder", "max_size", "1");
                try
                {
                    maxBildSize = Convert.ToDecimal(maxGroesseInMB);
                }
                catch
                {
                    maxBildSize = 99999;
                }
                maxBildSize *= 1024;
                maxBildSize *= 1024;

                // Mark phase: every row is reset to bearbeitet = 0. Each file handled below sets
                // its row back to 1, and rows still at 0 at the end are deleted. Files skipped
                // below, such as other extensions, folders without a supplier, or locked or
                // renamed files, therefore lose their row in this run.
                using (NpgsqlCommand cmd = new NpgsqlCommand("UPDATE std.artikel_bilder set bearbeitet = 0", connectionTools))
                {
                    cmd.ExecuteNonQuery();
                }

                // Reused for every file with only the path parameter changed. The lookup reads on
                // connectionMain while the delete runs on connectionTools.
                NpgsqlCommand cmdImageExists = new NpgsqlCommand("SELECT id_artikel, datei_datum, datei_groesse, datei_checksumme FROM std.artikel_bilder WHERE datei_pfad = @pfad", connectionMain);
                cmdImageExists.Parameters.AddWithValue("@pfad", "");
                NpgsqlCommand cmdDeleteImageRecord = new NpgsqlCommand("DELETE FROM std.artikel_bilder WHERE datei_pfad = @pfad", connectionTools);
                cmdDeleteImageRecord.Parameters.AddWithValue("@pfad", "");

                // Only direct subfolders of root are examined. Files lying directly in root and
                // folders nested deeper are not visited.
                foreach (string dir in Directory.GetDirectories(root))
                {
                    string dirname = Path.GetFileName(dir);

                    // The folder name is matched against the supplier kennung, and the first match
                    // is used; folders with no matching supplier are passed over.
                    Lieferant l = connectionTools.GetList<Lieferant>("where kennung = @kennung", new { kennung = dirname }).FirstOrDefault();
                    if(l != null)
                    {
                        SimpleLog.Info("Bearbeite Ordner: " + dir, true);
                        foreach (string file in Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly))
                        {
                            // Called before each file. When a shutdown is detected, the worker
                            // timer stops and the run ends before the sweep, so the reset rows
                            // stay at 0 but are not deleted in this run.
                            Zaltetix.BeachteCPULeistung(10);
                            if (Zaltetix.TesteSystemAufShutdown())
                            {
                                timerWorker.Stop();
                                return;
                            }
                            // The extension test is case-insensitive. Files renamed to end in
                            // _zu_gross or _kein_bild fail it, so they are never handled as images
                            // again.
                            if ((file.ToLower().EndsWith(".jpg") || file.ToLower().EndsWith(".png") || file.ToLower().EndsWith(".gif")))
                            {
                                //Suche Datei in DB
                                if (l.ImportId == "19")
                                {
                                    // The checks on ImportId "19" only add detailed log lines for
                                    // that supplier; they do not change the processing.
                                    SimpleLog.Info("Hole Infos zu " + file + " aus DB", true);
                                }

                                cmdImageExists.Parameters["@pfad"].Value = file;
                                // Reads the stored article, date and size for this exact path.
                                // With no row, the date stays null and the size 0, which later
                                // forces the insert branch.
                                NpgsqlDataReader rowImageExists = cmdImageExists.ExecuteReader();
                                DateTime? dbTruncatedDateiDatum = null;
                                long? dbArtikelId = null;
                                int iDateiGroesse = 0;
                                if (rowImageExists.Read())
                                {
                                    dbArtikelId = Convert.ToInt32(rowImageExists["id_artikel"]);
                                    dbTruncatedDateiDatum = Convert.ToDateTime(rowImageExists["datei_datum"]);
                                    iDateiGroesse = Convert.ToInt32(rowImageExists["datei_groesse"]);
                                }
                                // The reader must be closed before the later commands in this loop
                                // run on connectionMain.
                                rowImageExists.Close();
                                long? artikelId = GetArtikelIdByBildName(file);
                                if (l.ImportId == "19")
                                {
                                    SimpleLog.Info("Die artikelId zu " + file + " ist " + artikelId.ToString(), true);
                                }
                                //Wenn keine ArtikelId gefunden --> Datei wird ggf. aus DB gelöscht
                                if (artikelId == null)
                                {
                                    // A file that no longer maps to an article loses its stored
                                    // row at once and is skipped; if it has no row, nothing is
                                    // deleted.
                                    if (dbArtikelId != null)
                                    {
                                        if (l.ImportId == "19")
                                        {
                                            SimpleLog.Info("Versuche, Datei " + file + " aus Bilder-DB zu löschen", true);
                                        }
                                        cmdDeleteImageRecord.Parameters["@pfad"].Value = file;
                                        cmdDeleteImageRecord.ExecuteNonQuery();
                                    }
                                    if (l.ImportId == "19")
                                    {
                                        SimpleLog.Info("Überspringe Datei " + file, true);
                                    }
                                    continue;
                                }
                                else
                                {
                                    if (l.ImportId == "19")
                                    {
                                        SimpleLog.Info("Passender Artikel gefunden", true);
                                    }
                                    // Change detection uses only the last-write time, truncated to
                                    // whole seconds, and the byte length; the checksum is stored
                                    // but not compared. The stored date was truncated the same way
                                    // when written, so an unchanged file compares equal.
                                    DateTime dateiDatum = File.GetLastWriteTime(file).TruncateMilliseconds();
                                    long dateiGroesse = new FileInfo(file).Length;
                                    if (dateiDatum != dbTruncatedDateiDatum || dateiGroesse != iDateiGroesse)
                                    {
                                        if (l.ImportId == "19")
                                        {
                                            SimpleLog.Warning("Datei " + file + " wurde geändert\n" + dateiDatum + "~" + dbTruncatedDateiDatum + "\n" + dateiGroesse + "~" + iDateiGroesse, true);
                                        }
                                        Zaltetix.BeachteCPULeistung(10);
                                        //Bild ist geändert oder neu
                                        //Bild prüfen
                                        #region Bild prüfen
                                        try
                                        {
                                            // Loading the file into MagickImage doubles as the
                                            // validity test: if loading throws, the catch below
                                            // treats the file as not an image.
                                            using (MagickImage image = new MagickImage(file))
                                            {
                                                if (dateiGroesse > maxBildSize)
                                                {
                                                    try
                                                    {
                                                        // The decoded original is first saved as
                                                        // file_zu_gross, replacing any earlier copy;
                                                        // File.Delete does not throw when that file is
                                                        // absent.
                                                        File.Delete(file + "_zu_gross");
                                                        image.Write(file + "_zu_gross");

                                                        Log("Problem beim Überprüfen der Bild-Datei " + file + " aufgetreten.\nDie Datei ist zu groß (größer " + (maxBildSize / 1024 / 1024).ToString() + " MB). Sie wurde verkleinert");
                                                        // First step: quality 90 and a resize to fit a 2000
                                                        // by 1500 box overwrite the original file. Later
                                                        // steps write the same in-memory image again, so
                                                        // each keeps the earlier changes and adds its own.
                                                        image.Quality = 90;
                                                        image.Resize(2000, 1500);
                                                        image.Write(file);

                                                        // Size and date are re-read after each write, so the
                                                        // stored row and the next comparison describe the
                                                        // shrunk file, not the original.
                                                        dateiGroesse = new FileInfo(file).Length;
                                                        dateiDatum = File.GetLastWriteTime(file).TruncateMilliseconds();

                                                        if (dateiGroesse > maxBildSize) //Wenn immernoch zu groß, dann sollten wir noch versuchen, das Color-Profil zu entfernen
                                                        {
                                                            try
                                                            {
                                                                // Any failure here, for example when the image has
                                                                // no color profile, is ignored, and the quality
                                                                // steps follow.
                                                                image.RemoveProfile(image.GetColorProfile().Name);
                                                                image.Write(file);
                                                            }
                                                            catch
                                                            {

                                                            }
                                                        }
                                                        dateiGroesse = new FileInfo(file).Length;
                                                        dateiDatum = File.GetLastWriteTime(file).TruncateMilliseconds();

                                                        if (dateiGroesse > maxBildSize)
                                                        {
                                                            try
                                                            {
                                                                // Quality is lowered in two more steps, first 75 and
                                                                // then 60, each only while the file still exceeds
                                                                // the limit. Example with a 1 MB limit: 1.4 MB after
                                                                // step one and 1.1 MB at quality 75 lead to the step
                                                                // at 60, which gives 0.9 MB, and the loop stops.
                                                                image.Quality = 75;
                                                                image.Write(file);
                                                            }
                                                            catch
                                                            {

                                                            }
                                                        }
                                                        dateiGroesse = new FileInfo(file).Length;
                                                        dateiDatum = File.GetLastWriteTime(file).TruncateMilliseconds();

                                                        if (dateiGroesse > maxBildSize)
                                                        {
                                                            try
                                                            {
                                                                image.Quality = 60;
                                                                image.Write(file);
                                                            }
                                                            catch
                                                            {

                                                            }
                                                        }
                                                        dateiGroesse = new FileInfo(file).Length;
                                                        dateiDatum = File.GetLastWriteTime(file).TruncateMilliseconds();

                                                        if (dateiGroesse > maxBildSize)
                                                        {
                                                            try
                                                            {
                                                                // If quality 60 still leaves the file too large,
                                                                // only a message is collected; the file is still
                                                                // recorded below with its current size and date.
                                                                Log("Problem beim Verkleinern der Bild-Datei " + file + " aufgetreten\nEs ist uns leider nicht möglich, die Datei auf eine Größe < " + (maxBildSize / 1024 / 1024).ToString() + " MB zu verkleinern.");
                                                            }
                                                            catch
                                                            {

                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            try
                                            {
                                                // Opening with FileShare.None tells a locked file
                                                // from a broken one. An IOException means the file
                                                // is in use elsewhere, so it is skipped for this
                                                // run, and its row falls to the sweep.
                                                using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                                            }
                                            catch (IOException)
                                            {
                                                continue;
                                            }
                                            try
                                            {
                                                File.Delete(file + "_kein_bild");
                                                // A non-image is renamed to file_kein_bild,
                                                // replacing any earlier such file, so it is not
                                                // picked up again. If the rename fails, the error is
                                                // logged and the file is tried again on the next
                                                // run.
                                                File.Move(file, file + "_kein_bild");
                                            }
                                            catch (Exception exMove)
                                            {
                                                SimpleLog.Log(exMove, true);
                                                continue;
                                            }
                                            Log("Problem beim Überprüfen der Bild-Datei " + file + " aufgetreten\nBei dieser Datei handelt es sich nicht um eine gültige Bilder-Datei. Sie wurde deshalb in " + file + "_kein_bild umbenannt.\n" + ex.Message);
                                            continue;
                                        }
                                        #endregion
                                        if (l.ImportId == "19")
                                        {
                                            SimpleLog.Info("Passender Artikel gefunden", true);
                                        }
                                        // The checksum is taken after any shrinking, so it matches
                                        // the bytes now on disk.
                                        string newdateiChecksumme;
                                        using (FileStream fs = File.OpenRead(file))
                                        {
                                            newdateiChecksumme = Tools.CreateMD5(fs);
                                        }

                                        //NEUE BILDDATEN
                                        string sql = "";
                                        // A missing stored date means no row matched the path, so
                                        // a new row is inserted; otherwise the row is updated in
                                        // place. The update also rewrites id_artikel, so a file
                                        // that now maps to another article moves to it. Both
                                        // statements set bearbeitet = 1, so the sweep keeps the
                                        // row.
                                        if (dbTruncatedDateiDatum == null)
                                        {
                                            //Neuer Eintrag
                                            sql = "INSERT INTO std.artikel_bilder (datei_pfad, datei_datum, datei_groesse, datei_checksumme,id_artikel, bearbeitet) VALUES (@pfad, @datum, @groesse, @checksumme, @id, 1)";
                                        }
                                        else
                                        {
                                            sql = "UPDATE std.artikel_bilder SET datei_datum = @datum, datei_groesse = @groesse, datei_checksumme = @checksumme, id_artikel = @id, bearbeitet = 1 WHERE datei_pfad = @pfad";
                                        }
                                        using (NpgsqlCommand cmd = new NpgsqlCommand(sql, connectionMain))
                                        {
                                            cmd.Parameters.AddWithValue("@id", artikelId);
                                            cmd.Parameters.AddWithValue("@pfad", file);
                                            cmd.Parameters.AddWithValue("@datum", dateiDatum);
                                            cmd.Parameters.AddWithValue("@groesse", dateiGroesse);
                                            cmd.Parameters.AddWithValue("@checksumme", newdateiChecksumme);
                                            cmd.ExecuteNonQuery();
                                        }
                                        if (l.ImportId == "19")
                                        {
                                            SimpleLog.Info("Datensatz in DB geändert", true);
                                        }
                                        //Layout der Artikelverwaltung anstoßen
                                        using (NpgsqlCommand cmd = new NpgsqlCommand("update std.artikel set stand_daten = y42.utc_now() where id = @id", connectionMain))
                                        {
                                            // The article's stand_daten is set to the database's
                                            // current time after each insert or update; the sweep
                                            // below does the same for the article of every row it
                                            // removes.
                                            cmd.Parameters.AddWithValue("@id", artikelId);
                                            cmd.ExecuteNonQuery();
                                            if (l.ImportId == "19")
                                            {
                                                SimpleLog.Info("BilderDienst neue Bilddaten geschrieben : stand_daten bei id = " + artikelId.ToString(), true);
                                            }
                                        }

                                    }
                                    else
                                    {
                                        if (l.ImportId == "19")
                                        {
                                            SimpleLog.Info("Datei " + file + " wurde nicht geändert", true);
                                        }
                                        // An unchanged file only has its row marked as handled, so
                                        // the sweep keeps it and stand_daten is left as it is.
                                        NpgsqlCommand cmdB = new NpgsqlCommand("UPDATE std.artikel_bilder SET bearbeitet = 1 WHERE datei_pfad = @pfad", connectionMain);
                                        cmdB.Parameters.AddWithValue("@pfad", file);
                                        cmdB.ExecuteNonQuery();
                                    }
                                }

                            }
                        }
                    }

                }

                // Sweep phase: rows still at 0 belong to files that were not found or were skipped
                // in this run. The reader stays open on connectionMain while the delete and the
                // stand_daten update run on connectionTools.
                NpgsqlDataReader leserVerwaisteBilder = new NpgsqlCommand("SELECT id_artikel, datei_pfad FROM std.artikel_bilder WHERE bearbeitet = 0", connectionMain).ExecuteReader();
                while (leserVerwaisteBilder.Read())
                {
                    //Bilderdatei ist nich mehr vorhanden
                    cmdDeleteImageRecord.Parameters["@pfad"].Value = leserVerwaisteBilder["datei_pfad"];
                    cmdDeleteImageRecord.ExecuteNonQuery();
                    //Layout der Artikelverwaltung anstoßen
                    using (NpgsqlCommand cmd = new NpgsqlCommand("update std.artikel set stand_daten = y42.utc_now() where id = @id", connectionTools))
                    {
                        cmd.Parameters.AddWithValue("@id", leserVerwaisteBilder["id_artikel"]);
                        cmd.ExecuteNonQuery();
                        SimpleLog.Info("BilderDienst Bilddaten gelöscht : stand_daten bei id = " + leserVerwaisteBilder["id_artikel"], true);
                    }
                }
                leserVerwaisteBilder.Close();
            }
            catch (Exception ex)
            {
                // An unexpected error ends the scan and is both collected for the group message
                // and logged. If it happens before the sweep, the reset rows are not deleted in
                // this run.
                Log(ex.Message);
                SimpleLog.Log(ex, true);
            }
        }

        /// <summary>
        /// Maps an image path to an article id. The parent folder name is the supplier kennung, and
        /// the file name without extension, minus trailing suffixes, is looked up as that
        /// supplier's article number and otherwise as a GTIN. Returns null when neither lookup
        /// yields an id above 0, including when a query throws.
        /// </summary>
        private long? GetArtikelIdByBildName(string bildname)
        {
            SimpleLog.Info("Starte GetArtikelIdByBildName " + bildname, true);
            long erg = 0;
            string dateiname = Path.GetFileNameWithoutExtension(bildname);
            string lieferKennung = Path.GetFileName(Path.GetDirectoryName(bildname));

            // Suffixes are tested in list order against the already shortened name, so a second
            // one is removed only if it appears later in the list. Example: "4711_b_a" loses _a,
            // then _b, and becomes "4711". "4711_2_b" loses only _b and becomes "4711_2", because
            // _2 was tested while the name still ended in _b.
            foreach (string suffix in "_1|_2|_3|_4|_5|_6|_7|_8|_9|_10|_11|_12|_13|_14|_15|_a|_b|_c|_d|_e|_f|_g|_h|_i|_j|_k|_l|_m|_n|_o|_p|_q|_r|_s|_t|_u|_v|_w|_x|_y|_z".Split('|'))
            {
                if (dateiname.EndsWith(suffix))
                {
                    dateiname = dateiname.Substring(0, dateiname.Length - suffix.Length);
                }
            }
            SimpleLog.Info("dateiname = " + dateiname, true);

            //Suche über ArtikelNummer
            try
            {
                string sql = "select a.id from std.artikel a, std.artikel_lieferanten_r r, std.lieferanten l where r.id_artikel = a.id AND r.id_lieferant = l.id AND l.kennung = @kennung AND r.artikelnummer_lieferant ILIKE @nummer";
                NpgsqlCommand cmd = new NpgsqlCommand(sql, connectionTools);
                cmd.Parameters.AddWithValue("@kennung", lieferKennung);
                // In ILIKE an underscore matches any single character and case is ignored. A '#'
                // in the file name, turned into '_', therefore stands for any one character. Only
                // the first row returned is used.
                cmd.Parameters.AddWithValue("@nummer", dateiname.Replace('#', '_'));

                SimpleLog.Warning("GetArtikelIdByBildName : " + sql + "|" + lieferKennung + "|" + dateiname.Replace('#', '_'), true);

                NpgsqlDataReader row = cmd.ExecuteReader();
                if (row.Read())
                {
                    erg = Convert.ToInt32(row["id"]);
                }
                row.Close();
            }
            catch (Exception ex)
            {
                Log("Beim Versuch, einen passenden zaltetix-Artikel zum Bild " + dateiname + " zu finden, ist leider ein Fehler aufgetreten\n\n" + ex.Message);
                SimpleLog.Info("Beim Versuch, einen passenden zaltetix-Artikel zum Bild " + dateiname + " zu finden, ist leider ein Fehler aufgetreten\n\n" + ex.Message, true);
            }
            SimpleLog.Warning("Im fenvitec System über die Artikelnummer gefundener Artikel: " + erg, true);
            // The GTIN lookup runs only when the article number search found nothing or failed,
            // and it compares the stripped name exactly.
            if (erg <= 0)
            {
                //Suche über GTIN
                try
                {
                    NpgsqlCommand cmd = new NpgsqlCommand("select id from std.artikel where gtin = @gtin", connectionTools);
                    cmd.Parameters.AddWithValue("@gtin", dateiname);
                    NpgsqlDataReader row = cmd.ExecuteReader();
                    if (row.Read())
                    {
                        erg = Convert.ToInt32(row["id"]);
                    }
                    row.Close();
                }
                catch (Exception ex)
                {
                    Log("Beim Versuch, einen passenden zaltetix-Artikel zum Bild " + dateiname + " zu finden, ist leider ein Fehler aufgetreten\n\n" + ex.Message);
                    SimpleLog.Info("Beim Versuch, einen passenden zaltetix-Artikel zum Bild " + dateiname + " zu finden, ist leider ein Fehler aufgetreten\n\n" + ex.Message, true);
                }
            }

            if (erg <= 0)
            {
                return null;
            }

            return erg;
        }

        /// <summary>
        /// Each text is appended followed by a blank line; nothing is sent until
        /// SendeLogWennNotwendig runs at the end of the run.
        /// </summary>
        private void Log(string text)
        {
            LogMsg += text + "\n\n";
        }

        /// <summary>
        /// Sends all problems collected in the run as one group message and then clears the buffer;
        /// a run with no problems sends nothing.
        /// </summary>
        private void SendeLogWennNotwendig()
        {
            if (!string.IsNullOrWhiteSpace(LogMsg))
            {
                Nachricht.SendeNachrichtAnGruppe(null, "Systemdienste", "ad", "Problem beim Überprüfen der Artikelbilder auf Änderungen aufgetreten", "Beim Versuch, die Artikelbilder auf Änderungen zu überprüfen, sind folgende Probleme aufgetreten:\n\n" + LogMsg);
                lock (LogMsg)
                {
                    LogMsg = "";
                }
            }
        }
    }
}
