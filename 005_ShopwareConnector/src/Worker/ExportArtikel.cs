/*
 * Sends the articles of the shop's marketplace to Shopware. A dispatcher timer polls every five
 * seconds and starts a BackgroundWorker. A pass runs only when it holds a shared monitor and the
 * stored last-export time plus Settings.TimerExportArtikel has passed. It pings the shop, compiles
 * the scripts, queries the changed articles and exports them in parallel through
 * ExportiereArtikel. That method builds the product, runs it through the category and article
 * scripts, uploads images, creates or updates the product, and writes the values it sent back into
 * the matching table for the next comparison. Problems collect in LogMsg and are sent as one
 * message when the pass ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CSScriptLibrary;
using Dapper;
using Npgsql;
using Newtonsoft.Json;
using ShopwareConnector.ShopwareApi.v6;
using ShopwareConnector.SCSettings;
using ShopwareConnector.SCTools;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.Product;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductMedia;
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.ProductVisibility;
using brideTor;
using brideTor.Models.Std;
using Category = ShopwareConnector.ShopwareApi.v6.Models.Shopware.Category.Category;
using SimpleLog = brideTor.SimpleLog;

namespace ShopwareConnector.Worker
{
    /// <summary>
    /// Background job that sends the articles of the shop's marketplace (those with a price in its
    /// price list) to the shop. New and changed articles are found by comparing them with the
    /// marketplace's matching table, built as shop products, passed through the export and category
    /// scripts and created or updated in the shop.
    /// </summary>
    class ExportArtikel
    {
        /// <summary>
        /// As in ImportBestellungen, the timer and API client are created once per instance and the
        /// shop settings are read only at construction.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer timerWorker = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// DoWork runs on a thread-pool thread, so the whole export pass happens off the dispatcher
        /// thread.
        /// </summary>
        private System.ComponentModel.BackgroundWorker Worker { get; set; } = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// One client is shared by all parallel tasks of a pass; its URL and credentials are read
        /// once, when the instance is created.
        /// </summary>
        private readonly ApiClient apiClientMain = new ApiClient(Settings.ShopURL, Settings.ClientId, Settings.ClientSecret);

        /// <summary>
        /// Articles sent since the program started, shown as ArtikelSync.Start.
        /// </summary>
        private static long anzahlSeitStart = 0;

        /// <summary>
        /// Collects the problem texts of the current pass; it is emptied at the start of a pass and
        /// after it has been sent.
        /// </summary>
        private string LogMsg { get; set; } = "";
        /// <summary>
        /// Protects LogMsg, which the parallel tasks append to.
        /// </summary>
        private readonly object logSperre = new object();
        /// <summary>
        /// Makes Cache lookups one at a time, so parallel tasks do not fetch or create the same
        /// shop entity twice.
        /// </summary>
        private readonly object cacheSperre = new object();

        /// <summary>
        /// One article of the marketplace that has to be sent: price and reference price from the
        /// marketplace's price list, stock from its warehouse and from the dealer warehouse.
        /// </summary>
        private class Eintrag
        {
            /// <summary>
            /// Dapper maps the query columns by name, so the alias bestandhaendler fills
            /// BestandHaendler.
            /// </summary>
            public long Id { get; set; }
            /// <summary>
            /// Never null for rows from the query, because the lateral join keeps only articles
            /// with a price; ExportiereArtikel relies on this when it reads Preis.Value.
            /// </summary>
            public decimal? Preis { get; set; }
            public decimal? Referenzpreis { get; set; }
            public decimal? Bestand { get; set; }
            public decimal? BestandHaendler { get; set; }
        }

        public ExportArtikel()
        {
            this.timerWorker.Tick += new EventHandler(DispatcherTimer_Tick);
            // Five seconds is only the polling rate; whether a pass actually runs depends on the
            // stored timestamp.
            this.timerWorker.Interval = new TimeSpan(0, 0, 5);
            this.timerWorker.Start();

            this.Worker.DoWork += Worker_DoWork;
        }

        /// <summary>
        /// The IsBusy check matters because RunWorkerAsync throws when it is called while the
        /// worker is still running.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // As in ImportBestellungen, the real export frequency comes from the stored timestamp.
            if (!this.Worker.IsBusy)
                this.Worker.RunWorkerAsync();
        }

        /// <summary>
        /// One export pass: checks the interval, pings the shop, then sends every new or changed
        /// article of the marketplace with Settings.AnzTasks parallel tasks.
        /// </summary>
        private void Worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // If another holder has the monitor, the pass is skipped without waiting; Exit in the
            // finally block runs only after a successful TryEnter.
            if (System.Threading.Monitor.TryEnter(Semaphore.WorkerExportArtikel))
            {
                try
                {
                    /* Testen ob Export an der Reihe ist */
                    try
                    {
                        // The fallback lies far in the past, so the first pass is due at once.
                        // Example: with TimerExportArtikel 600 and a stored 10:00:00, the next
                        // pass is due at 10:10:00, and a tick at 10:05:00 returns here.
                        DateTime nextWorkerStart = DateTime.Parse(Option.LeseOption(Settings.ModulKennungOptionen + ".ExportArtikel.LetzterExport", "31-12-1970 00:00:00")).AddSeconds(Settings.TimerExportArtikel);
                        if (nextWorkerStart > DateTime.UtcNow)
                            return;

                        // The timestamp is written before the work starts, so the interval counts
                        // from the start of a pass, and a failed pass is not retried until the
                        // interval has passed.
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".ExportArtikel.LetzterExport", DateTime.UtcNow.ToString());
                    }
                    catch
                    {
                        // If reading, parsing or writing the option fails, the pass is skipped
                        // without any message.
                        return;
                    }

                    SimpleLog.Info("Export Artikel: Worker_DoWork - anfang", true);
                    try
                    {
                        // The ping checks the connection; when it fails, the pass ends before
                        // anything is read from the database.
                        apiClientMain.PingResource.Add();
                    }
                    catch (Exception ex)
                    {
                        // The same flag as in ImportBestellungen, so a broken connection raises one
                        // alert for both workers.
                        if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".Worker.Fehler.Client", "0") == "0")
                        {
                            // The message goes out only while the shared flag still reads "0", so
                            // a lasting outage does not send one message per pass.
                            Nachricht.SendeNachrichtAnGruppe(null, "Connector für Shopware 6", "ad", "Problem beim Übertragen der Daten zum Shop aufgetreten", "Die Verbindung zum Shop ist gestört.\n\nBitte kümmern Sie sich zeitnah um dieses Problem, da der Connector für Shopware 6 aktuell NICHT in der Lage ist, Artikel mit Ihrem Shopware-Shop zu synchronisieren.\n\nFehler:\n" + ex.Message);
                            TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".Worker.Fehler.Client", "1", 60);
                        }
                        // This return is outside the inner try, so the buffered log is not sent,
                        // but the monitor is still released.
                        return;
                    }

                    try
                    {
                        // Stopping the timer prevents further passes; the return still runs the
                        // finally block below, which sends the log.
                        if (Zaltetix.TesteSystemAufShutdown()) { this.timerWorker.Stop(); return; }
                        LogMsg = "";

                        Marktplatz marktplatz = SCTools.Tools.ShopConnectorMarktplatz();
                        // The resolver is set for SimpleCRUD as a whole, so the table names of the
                        // later Get, GetList, Insert and Update calls depend on this marketplace
                        // id.
                        SimpleCRUD.SetTableNameResolver(new SimpleCrudResolver(marktplatz.Id));

                        // Both scripts are compiled once per run and their instances are shared by
                        // the tasks (calls are locked, because LogMsg lives in the instance).
                        CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;
                        dynamic artikelSkript;
                        dynamic kategorieSkript = null;
                        try
                        {
                            // Each script is the stored user code placed between a fixed header
                            // and footer; without a category script, kategorieSkript stays null
                            // and categories are left alone.
                            artikelSkript = CSScript.Evaluator.LoadCode(Skripte.ExportArtikel.HEADER_ARTIKEL_EXPORT + Settings.Script_ArtikelExport + Skripte.ExportArtikel.FOOTER_ARTIKEL_EXPORT);
                            if (!string.IsNullOrWhiteSpace(marktplatz.ScriptKategorien))
                                kategorieSkript = CSScript.Evaluator.LoadCode(Skripte.Marktplatzkategorien.HEADER + marktplatz.ScriptKategorien + Skripte.Marktplatzkategorien.FOOTER);
                        }
                        catch (csscript.CompilerException)
                        {
                            // The error message is logged only while the flag reads "0"; the
                            // finally block below sends it, because this return is inside the try.
                            if (TempDaten.LeseDaten(Settings.ModulKennungOptionen + ".ExportArtikel.Fehler", "script_fehlerhaft", "0") == "0")
                            {
                                Log("Das Artikelexport-Skript oder das Kategorien-Skript des Marktplatzes ist fehlerhaft.\n\nBitte gehen Sie in die Einstellungen des Connectors für Shopware 6 bzw. in die Marktplatzverwaltung und bearbeiten Sie es dort.");
                                TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".ExportArtikel.Fehler", "script_fehlerhaft", "1", 60);
                            }
                            // Since LetzterExport is already written, a broken script is tried
                            // again only after the next interval.
                            return;
                        }

                        // Neue und geänderte Artikel des Marktplatzes ermitteln: ohne Zuordnung, mit
                        // anderem Datenstand oder anderem Preis/Bestand als zuletzt übertragen.
                        // Artikel mit einem Fehler in der letzten Stunde warten.
                        string tabelleMatching = "mpm.marktplaetze_matching_" + marktplatz.Id.ToString("00000");
                        List<Eintrag> liste;
                        bool istBrutto;
                        using (var connection = new NpgsqlConnection(DB.ConnectionString))
                        {
                            // IstBrutto == 1 means the price list's prices already include tax,
                            // which Preis uses to derive net or gross.
                            istBrutto = connection.Get<Preisliste>(marktplatz.PreislisteId).IstBrutto == 1;
                            // The lateral join takes the price-list row with the smallest anzahl.
                            // An article is selected when it has no matching row, its stand_daten
                            // changed, or its price, reference price, stock or dealer stock, as
                            // text, differs from zusatzinfo_1 to _4. "is distinct from" treats two
                            // nulls as equal. Articles whose last error is under an hour old are
                            // left out.
                            liste = connection.Query<Eintrag>($@"select a.id, p.preis, p.referenzpreis, l.bestand, h.bestand as bestandhaendler
                                  from std.artikel a
                                  join lateral (select preis, referenzpreis from std.artikel_preislisten_r where id_artikel = a.id and id_preisliste = @idp order by anzahl limit 1) p on p.preis is not null
                                  left join std.artikel_lager_r l on l.id_artikel = a.id and l.id_lager = @idl
                                  left join std.artikel_lager_r h on h.id_artikel = a.id and h.id_lager = @idh
                                  left join {tabelleMatching} m on m.id_marktplatz = @idm and m.zaltetix_typ = 'artikel' and m.zaltetix_id = a.id
                                 where (m.id is null or m.zaltetix_stand is distinct from a.stand_daten
                                        or m.zusatzinfo_1 is distinct from p.preis::text or m.zusatzinfo_2 is distinct from p.referenzpreis::text
                                        or m.zusatzinfo_3 is distinct from l.bestand::text or m.zusatzinfo_4 is distinct from h.bestand::text)
                                   and (m.fehler_am is null or m.fehler_am < @fehlerGrenze)
                                 order by a.id",
                                new { idp = marktplatz.PreislisteId, idl = marktplatz.LagerId, idh = Settings.LagerHaendler, idm = marktplatz.Id, fehlerGrenze = DateTime.UtcNow.AddHours(-1) }).ToList();
                        }
                        // The queue count shown by the dialogs; it is written again after the
                        // loop.
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelSync.Queue.Anz", liste.Count.ToString());
                        SimpleLog.Info("Export Artikel: " + liste.Count + " Artikel zu übertragen", true);

                        // Incremented once for each article that is started and passed to the
                        // scripts as a running number; after the loop it equals the number
                        // started. Example: 120 listed, shutdown after 80 started gives a queue of
                        // 40.
                        int zaehler = 0;
                        int uebertragen = 0;
                        // Each task opens its own connection in ExportiereArtikel; errors thrown
                        // outside its try block come out of ForEach as an AggregateException and
                        // are caught below.
                        Parallel.ForEach(liste, new ParallelOptions { MaxDegreeOfParallelism = Settings.AnzTasks }, (eintrag, status) =>
                        {
                            if (Zaltetix.TesteSystemAufShutdown())
                            {
                                this.timerWorker.Stop();
                                // Stop lets the articles already running finish but starts no new
                                // ones.
                                status.Stop();
                                return;
                            }
                            if (ExportiereArtikel(eintrag, marktplatz, istBrutto, System.Threading.Interlocked.Increment(ref zaehler), artikelSkript, kategorieSkript))
                                System.Threading.Interlocked.Increment(ref uebertragen);
                        });

                        // Die Zahlen, die die Dialoge anzeigen
                        Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelSync.Queue.Anz", (liste.Count - zaehler).ToString());
                        if (uebertragen > 0)
                        {
                            // anzahlSeitStart is static, so the count since the program started
                            // survives a new ExportArtikel instance.
                            anzahlSeitStart += uebertragen;
                            // The lifetime total is read, increased and written back. Example:
                            // stored "500" and 20 sent give "520".
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelSync.Gesamt", (Convert.ToInt64(Option.LeseOption(Settings.ModulKennungOptionen + ".ArtikelSync.Gesamt", "0")) + uebertragen).ToString());
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelSync.Start", anzahlSeitStart.ToString());
                            Option.SchreibeOption(Settings.ModulKennungOptionen + ".ArtikelSync.Stand", DateTime.UtcNow.ToString());
                        }
                    }
                    catch (Exception ex1)
                    {
                        // A failure of the pass as a whole only goes into the log buffer, which
                        // the finally block sends.
                        Log(ex1.Message);
                    }
                    finally
                    {
                        SimpleLog.Info("Export Artikel: Schließe Artikel-Export ab", true);
                        // Sends the collected problems of this pass, including the script error
                        // and the individual article failures.
                        SendeLogWennNotwendig();
                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Error("ExportArtikel: Worker_DoWork " + ex.Message, true);
                    // Only the message is kept; the original exception and its stack trace are not
                    // passed on.
                    throw new Exception(ex.Message);
                }
                finally
                {
                    System.Threading.Monitor.Exit(Semaphore.WorkerExportArtikel);
                }
            }
        }

        /// <summary>
        /// Builds the shop product of one article, creates or updates it in the shop and writes the
        /// matching row back. A failure is logged and counted in the matching row, so the article
        /// waits an hour or until "Fehlerhafte Artikel sofort übertragen". Returns true when sent.
        /// </summary>
        private bool ExportiereArtikel(Eintrag eintrag, Marktplatz marktplatz, bool istBrutto, int zaehler, dynamic artikelSkript, dynamic kategorieSkript)
        {
            // Each call opens its own connection, because calls run in parallel.
            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                connection.Open();
                Artikel artikel = connection.Get<Artikel>(eintrag.Id);
                // Without a matching row, an unsaved row is created with Id 0 and an empty
                // MarktplatzId; Speichere inserts it later, and an empty id makes the code below
                // look for the product by number.
                MarktplatzMatching matching = connection.GetList<MarktplatzMatching>(new { IdMarktplatz = marktplatz.Id, ZaltetixTyp = "artikel", ZaltetixId = artikel.Id }).FirstOrDefault()
                                              ?? new MarktplatzMatching { IdMarktplatz = marktplatz.Id, ZaltetixTyp = "artikel", ZaltetixId = artikel.Id, MarktplatzId = "" };
                try
                {
                    Marke marke = artikel.MarkeId == null ? null : connection.Get<Marke>(artikel.MarkeId);
                    Lieferant hauptLieferant = artikel.HauptlieferantId == null ? null : connection.Get<Lieferant>(artikel.HauptlieferantId);
                    decimal steuersatz = artikel.Steuersatz;

                    // Convert.ToInt32 rounds a fractional stock to the nearest integer, halves to
                    // the even neighbour, so 2.5 becomes 2; a missing stock counts as 0.
                    Product swArtikel = new Product
                    {
                        name = artikel.Bezeichnung,
                        description = artikel.Langtext,
                        active = true,
                        ean = artikel.Gtin,
                        productNumber = artikel.Artikelnummer,
                        manufacturerNumber = artikel.ArtikelnummerHersteller,
                        manufacturerId = marke == null ? null : HerstellerId(marke.Name),
                        taxId = SteuerId(steuersatz),
                        stock = Convert.ToInt32(eintrag.Bestand ?? 0),
                        price = new List<Price> { Preis(eintrag.Preis.Value, eintrag.Referenzpreis, steuersatz, istBrutto) },
                        unitId = string.IsNullOrWhiteSpace(artikel.GrundpreisBezugEinheit) ? null : EinheitId(artikel.GrundpreisBezugEinheit),
                        purchaseUnit = artikel.GrundpreisMenge,
                        referenceUnit = artikel.GrundpreisBezugMenge,
                        weight = artikel.Gewicht,
                        customFields = new CustomFields
                        {
                            muv_y42_artikel_zaltetix_id = Convert.ToInt32(artikel.Id),
                            muv_y42_artikel_bestand_lieferanten = Convert.ToInt32(eintrag.BestandHaendler ?? 0),
                            muv_y42_artikel_erste_lagerbuchung = artikel.ErsteLagerbuchung,
                            muv_y42_artikel_warnhinweis = artikel.Warnhinweis
                        }
                    };
                    // Info_1 .. Info_20 gehen in muv_y42_artikel_info_1 .. _20
                    for (int i = 1; i <= 20; i++)
                        typeof(CustomFields).GetProperty("muv_y42_artikel_info_" + i).SetValue(swArtikel.customFields, typeof(Artikel).GetProperty("Info_" + i).GetValue(artikel));

                    // Only with a category script are categories set; otherwise categories stays
                    // null, and existing categories in the shop are not touched when the product
                    // is updated.
                    if (kategorieSkript != null)
                    {
                        List<string> kennungen;
                        // The lock keeps one task's reset, call and LogMsg read together, because
                        // LogMsg belongs to the shared script instance.
                        lock (kategorieSkript)
                        {
                            kategorieSkript.LogMsg = "";
                            kennungen = kategorieSkript.BerechneKategorien(zaehler, artikel, marke, eintrag.Preis, eintrag.Referenzpreis, eintrag.Bestand, hauptLieferant);
                            Log((string)kategorieSkript.LogMsg ?? "");
                        }
                        // Each identifier is mapped to a shop category id; unknown ones are
                        // dropped and logged. Example: the script returns A and B, only A exists
                        // in the shop, so the product gets A's id. A null result becomes an empty
                        // list, which removes all categories on update.
                        swArtikel.categories = (kennungen ?? new List<string>()).Select(KategorieId).Where(id => id != null).Select(id => new Category { id = id }).ToList();
                    }

                    lock (artikelSkript)
                    {
                        artikelSkript.LogMsg = "";
                        // The article script runs after the categories are set, so it can change
                        // them or replace the whole product.
                        swArtikel = artikelSkript.BearbeiteShopwareArtikel(zaehler, artikel, swArtikel, eintrag.Preis, eintrag.Referenzpreis, eintrag.Bestand);
                        Log((string)artikelSkript.LogMsg ?? "");
                    }

                    // Bilder hochladen, die neu sind oder sich geändert haben
                    var mediaIds = new List<string>();
                    // Images are taken in Id order, which becomes their position order in the
                    // shop.
                    foreach (ArtikelBild bild in connection.GetList<ArtikelBild>(new { IdArtikel = artikel.Id }).OrderBy(b => b.Id))
                    {
                        MarktplatzMatching bildMatching = connection.GetList<MarktplatzMatching>(new { IdMarktplatz = marktplatz.Id, ZaltetixTyp = "artikelbild", ZaltetixId = bild.Id }).FirstOrDefault()
                                                          ?? new MarktplatzMatching { IdMarktplatz = marktplatz.Id, ZaltetixTyp = "artikelbild", ZaltetixId = bild.Id };
                        // An image is uploaded again only when it has no shop id or its checksum
                        // differs from the one stored at the last upload.
                        if (string.IsNullOrEmpty(bildMatching.MarktplatzId) || bildMatching.ZusatzInfo1 != bild.DateiCheckSumme)
                        {
                            // Example: path ...\x.jpg uploads with name x and extension jpg.
                            bildMatching.MarktplatzId = apiClientMain.MediaResource.Upload(MediaFolderId(), Path.GetFileNameWithoutExtension(bild.DateiPfad), Path.GetExtension(bild.DateiPfad).TrimStart('.'), bild.DateiPfad);
                            bildMatching.ZusatzInfo1 = bild.DateiCheckSumme;
                            bildMatching.ZaltetixStand = bild.DateiDatum;
                            bildMatching.ImMarktplatz = 1;
                            // The image row is saved right away, so a later failure of the product
                            // does not repeat the upload.
                            Speichere(connection, bildMatching);
                        }
                        mediaIds.Add(bildMatching.MarktplatzId);
                    }

                    // Ist das Produkt schon im Shop? Sonst anlegen.
                    string productId = string.IsNullOrEmpty(matching.MarktplatzId) ? apiClientMain.ProductResource.GetByProductNumber(swArtikel.productNumber)?.id : matching.MarktplatzId;
                    if (productId == null)
                    {
                        // A new product gets visibility value 30 in each sales channel from
                        // VerkaufskanalIds and all images, at positions 0, 1, 2 and so on.
                        swArtikel.visibilities = VerkaufskanalIds().Select(id => new ProductVisibility { salesChannelId = id, visibility = 30 }).ToList();
                        swArtikel.media = mediaIds.Select((id, i) => new ProductMedia { mediaId = id, position = i }).ToList();
                        productId = apiClientMain.ProductResource.Add(swArtikel);
                    }
                    else
                    {
                        // Only what the product lacks is added; categories the script no longer
                        // gives are removed.
                        var sichtbar = apiClientMain.ProductVisibilityResource.GetByProductId(productId).Select(v => v.salesChannelId).ToList();
                        // Only sales channels where the product is not yet visible are sent.
                        swArtikel.visibilities = VerkaufskanalIds().Where(id => !sichtbar.Contains(id)).Select(id => new ProductVisibility { salesChannelId = id, visibility = 30 }).ToList();
                        var vorhandeneMedien = apiClientMain.ProductMediaResource.GetByProductId(productId).Select(m => m.mediaId).ToList();
                        // New images are placed after the existing ones. Example: two existing
                        // images and one new one give the new image position 2.
                        swArtikel.media = mediaIds.Where(id => !vorhandeneMedien.Contains(id)).Select((id, i) => new ProductMedia { mediaId = id, position = vorhandeneMedien.Count + i }).ToList();
                        // Categories are removed only when the category script ran; a null list
                        // leaves them as they are.
                        if (swArtikel.categories != null)
                        {
                            foreach (var kategorie in apiClientMain.ProductCategoryResource.GetByProductId(productId))
                            {
                                if (!swArtikel.categories.Any(k => k.id == kategorie.id))
                                    apiClientMain.ProductCategoryResource.DeleteByProductId(productId, kategorie.id);
                            }
                        }
                        apiClientMain.ProductResource.Update(productId, swArtikel);
                    }

                    // These values are what the query compares on the next pass, so an unchanged
                    // article is not sent again.
                    matching.MarktplatzId = productId;
                    matching.ImMarktplatz = 1;
                    matching.ZaltetixStand = artikel.StandDaten;
                    matching.ZusatzInfo1 = Text(eintrag.Preis);
                    matching.ZusatzInfo2 = Text(eintrag.Referenzpreis);
                    matching.ZusatzInfo3 = Text(eintrag.Bestand);
                    matching.ZusatzInfo4 = Text(eintrag.BestandHaendler);
                    // Success resets the error count and time, so the article no longer waits.
                    matching.FehlerAnz = 0;
                    matching.FehlerAm = null;
                    Speichere(connection, matching);
                    return true;
                }
                catch (Exception ex)
                {
                    Log("Der Artikel " + artikel.Artikelnummer + " " + artikel.Bezeichnung + " konnte nicht in den Shop übertragen werden.\n\n" + ex.Message);
                    matching.FehlerAnz++;
                    // With FehlerAm set, the query skips this article for one hour; FehlerAnz
                    // keeps rising until a success resets it.
                    matching.FehlerAm = DateTime.UtcNow;
                    Speichere(connection, matching);
                    return false;
                }
            }
        }

        /// <summary>
        /// Euro price of the product from the price list's price, net or gross as the price list
        /// says. The reference price becomes the list price.
        /// </summary>
        private Price Preis(decimal preis, decimal? referenzPreis, decimal steuersatz, bool istBrutto)
        {
            // Example at 19 %: net list price 10.00 gives faktor 1.19, gross 11.90 and net 10.00;
            // gross list price 11.90 gives net Math.Round(11.90 / 1.19, 4) = 10.0000.
            decimal faktor = 1 + steuersatz / 100;
            return new Price
            {
                currencyId = IdEuro(),
                gross = istBrutto ? preis : Math.Round(preis * faktor, 2),
                net = istBrutto ? Math.Round(preis / faktor, 4) : preis,
                linked = true,
                listPrice = referenzPreis == null ? null : Preis(referenzPreis.Value, null, steuersatz, istBrutto)
            };
        }

        private static string Text(decimal? wert)
        {
            // Invariant culture writes a decimal point, e.g. 12.5, so the text does not depend on
            // the machine's culture; null stays null.
            return wert?.ToString(CultureInfo.InvariantCulture);
        }

        private static void Speichere(NpgsqlConnection connection, MarktplatzMatching matching)
        {
            // Id 0 marks a row that is not stored yet; Insert returns the new key.
            if (matching.Id == 0)
                matching.Id = connection.Insert(matching).Value;
            else
                connection.Update(matching);
        }

        #region Cache der Shop-Ids

        /// <summary>
        /// Shop ids are kept in the options ".Cache.name" (per parameter), each prefixed with the
        /// cache's stand ".Cache.name.Stand". Tools.CacheLoeschen empties the stand, and then every
        /// stored id of that cache counts as gone and is fetched again. Nothing found is not stored.
        /// </summary>
        private string Cache(string name, string parameter, Func<string> hole)
        {
            // Example: the stand is S and the stored value is S|abc, so abc is returned. After the
            // stand is emptied, a new stand T is written, S|abc no longer matches, and the id is
            // fetched again.
            lock (cacheSperre)
            {
                string schluessel = Settings.ModulKennungOptionen + ".Cache." + name;
                string stand = Option.LeseOption(schluessel + ".Stand", "");
                if (stand == "")
                {
                    stand = DateTime.UtcNow.Ticks.ToString();
                    Option.SchreibeOption(schluessel + ".Stand", stand);
                }
                // The parameter is the second key, so each tax rate, manufacturer name, unit or
                // category identifier has its own entry under one cache name.
                string wert = Option.LeseOption(schluessel, parameter, "");
                if (wert.StartsWith(stand + "|"))
                    return wert.Substring(stand.Length + 1);

                wert = hole();
                // An empty or null result is not stored, so the shop is asked again on the next
                // call.
                if (!string.IsNullOrEmpty(wert))
                    Option.SchreibeOption(schluessel, parameter, stand + "|" + wert);
                return wert;
            }
        }

        private static string Filter(string feld, string wert)
        {
            // Example: Filter("isoCode", "EUR") gives
            // {"filter":[{"type":"equals","field":"isoCode","value":"EUR"}]}.
            return JsonConvert.SerializeObject(new { filter = new[] { new { type = "equals", field = feld, value = wert } } });
        }

        private string IdEuro()
        {
            return Cache("IdEuro", "", () => apiClientMain.CurrencyResource.Search(Filter("isoCode", "EUR"))?.FirstOrDefault()?.id);
        }

        private string SteuerId(decimal steuersatz)
        {
            // The decimal comparison ignores scale, so 19 and 19.00 find the same tax; when no tax
            // has that rate, one named like "19 %" is created.
            return Cache("MwStSatz", Text(steuersatz), () => apiClientMain.TaxResource.GetAll().FirstOrDefault(t => t.taxRate == steuersatz)?.id
                                                              ?? apiClientMain.TaxResource.Add(new ShopwareApi.v6.Models.Shopware.Tax.Tax { name = Text(steuersatz) + " %", taxRate = steuersatz }));
        }

        private string HerstellerId(string name)
        {
            // A manufacturer that cannot be found by name is created, so every brand gets an id.
            return Cache("HerstellerId", name, () => apiClientMain.ProductManufacturerResource.Search(Filter("name", name))?.FirstOrDefault()?.id
                                                     ?? apiClientMain.ProductManufacturerResource.Add(new ShopwareApi.v6.Models.Shopware.ProductManufacturer.ProductManufacturer { name = name }));
        }

        private string EinheitId(string kurzzeichen)
        {
            // A missing unit is created with the short code as its name.
            return Cache("Einheiten", kurzzeichen, () => apiClientMain.UnitResource.Search(Filter("shortCode", kurzzeichen))?.FirstOrDefault()?.id
                                                         ?? apiClientMain.UnitResource.Add(new ShopwareApi.v6.Models.Shopware.Unit.Unit { name = kurzzeichen, shortCode = kurzzeichen }));
        }

        /// <summary>
        /// The category scripts give category kennungen; the shop's categories carry theirs in the
        /// custom field muv_y42_kategorie_kennung_kategorie.
        /// </summary>
        private string KategorieId(string kennung)
        {
            // Categories are not created; a missing one gives null, which is not cached and is
            // logged again each time it is asked for.
            string id = Cache("KategorieKennung", kennung, () => apiClientMain.CategoryResource.Search(Filter("customFields.muv_y42_kategorie_kennung_kategorie", kennung))?.FirstOrDefault()?.id);
            if (id == null)
                Log("Im Shop gibt es keine Kategorie mit der Kennung " + kennung + ".");
            return id;
        }

        /// <summary>
        /// Products are made visible in every sales channel not marked "y42 not sync".
        /// </summary>
        private List<string> VerkaufskanalIds()
        {
            // All channel ids are cached as one comma-joined string, and channels with the flag
            // muv_y42_sales_channel_y42_not_sync are left out; an empty result is not cached and
            // gives an empty list.
            return (Cache("SalesChannel", "", () => string.Join(",", apiClientMain.SalesChannelResource.GetAll()
                                                                     .Where(s => s.customFields == null || !s.customFields.muv_y42_sales_channel_y42_not_sync)
                                                                     .Select(s => s.id))) ?? "")
                   .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private string MediaFolderId()
        {
            // Looks up the default folder of the product entity, with its folder association, to
            // receive uploaded images.
            return Cache("IdProductMediaFolder", "", () => apiClientMain.MediaDefaultFolderResource.Search("{\"filter\":[{\"type\":\"equals\",\"field\":\"entity\",\"value\":\"product\"}],\"associations\":{\"folder\":{}}}")?.FirstOrDefault()?.folder?.id);
        }

        #endregion

        /// <summary>
        /// Adds a problem message to the buffer that is sent at the end of the run, as in
        /// ImportBestellungen.
        /// </summary>
        private void Log(string text)
        {
            // Blank texts are ignored, which lets callers pass a script's empty LogMsg without
            // checking it first.
            if (!String.IsNullOrWhiteSpace(text))
            {
                lock (logSperre)
                    LogMsg += text + "\n\n";

                // Besides the buffer, the latest entry and its time are stored as options for
                // display; these writes are outside the lock.
                Option.SchreibeOption(Settings.ModulKennungOptionen + ".LetzterLog", "eintrag", text);
                Option.SchreibeOption(Settings.ModulKennungOptionen + ".LetzterLog", "zeit", DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss"));
            }
        }

        private void SendeLogWennNotwendig()
        {
            lock (logSperre)
            {
                if (!String.IsNullOrWhiteSpace(LogMsg))
                {
                    // Everything collected in this pass goes out as one message to
                    // Settings.EmpfaengerBenachrichtigungen, and the buffer is emptied.
                    Nachricht.SendeNachrichtAnGruppe(null, "Connector für Shopware 6", Settings.EmpfaengerBenachrichtigungen, "Problem beim Export der Artikel aufgetreten", "Beim Versuch, die Artikel in den Shop zu übertragen, sind folgende Probleme aufgetreten:\n\n" + LogMsg);
                    LogMsg = "";
                }
            }
        }
    }
}
