/*
 * Holds module lifecycle helpers and setup routines for the shop connector. ModulHandling starts
 * and stops the ping timer and ends the process. Tools ensures the connector's master marketplace,
 * with a warehouse and a price list, exists in the PostgreSQL database. It also compares this
 * installation's fingerprint with the one the shop plugin reports and registers it, and clears
 * cache stamps and resets article matching rows. TesteZweiterConnector may open
 * ZweiterConnectorGefunden, whose unconfirmed closing calls BeendeModul; AlleDatenNeuUebertragen
 * builds on CacheLoeschen and ShopConnectorMarktplatz.
 */
using ShopwareConnector.MsgDialoge;
using ShopwareConnector.SCSettings;
using Dapper;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using brideTor;
using brideTor.Models.Std;
using brideTor.Timer;

namespace ShopwareConnector.SCTools
{
    public static class ModulHandling
    {
        #region Properties

        /// <summary>
        /// Tracks whether Ping.StartePing has run, so repeated starts or stops call the ping only
        /// once.
        /// </summary>
        private static bool TimerLaeuft { get; set; }

        #endregion

        #region zentrale Methoden

        /// <summary>
        /// Das Modul starten
        /// </summary>
        public static void InitialisiereModul()
        {
            if (!TimerLaeuft)
            {
                Ping.StartePing(Settings.ModulName, Settings.MenueEintrag);
                TimerLaeuft = true;
            }
        }

        /// <summary>
        /// Das Programm beenden
        /// </summary>
        public static void BeendeModul()
        {
            if (TimerLaeuft)
            {
                Ping.StoppePing();
                TimerLaeuft = false;
            }

            // Exits with code 0 whether or not the ping was running, so no caller code after this
            // call runs.
            Environment.Exit(0);
        }
        #endregion
    }

    internal static class Tools
    {
        /// <summary>
        /// Looks up the marketplace by the module's option key and ImportId "master", creating it
        /// if absent, and repairs missing designations, warehouse and price list. The database is
        /// written only when one of these steps changed something.
        /// </summary>
        public static Marktplatz ShopConnectorMarktplatz()
        {
            using (var cn = new Npgsql.NpgsqlConnection(DB.ConnectionString))
            {
                // Collects whether any step changed the marketplace, so an intact row causes no
                // write at all.
                bool marktplatzAnpassen = false;


                // The anonymous object filters by equality on both properties; FirstOrDefault
                // yields null when no row matches.
                var marktplatz = cn.GetList<Marktplatz>(new
                {
                    ImportKennung = Settings.ModulKennungOptionen,
                    ImportId = "master"
                }).FirstOrDefault();

                if (marktplatz == null)
                {
                    marktplatzAnpassen = true;
                    marktplatz = new Marktplatz
                    {
                        ImportKennung = Settings.ModulKennungOptionen,
                        ImportId = "master",
                        Name = "Shopware 6 - Shop (" + Settings.ShopURL + ")",
                        Bemerkung = "Dieser Marktplatz wurde vom Connector für Shopware 6 angelegt. Die Artikel dieses Marktplatzes werden mit Ihrem Online-Shop synchronisiert. Sie dürfen diesen Marktplatz frei bearbeiten (umbenennen, diese Bemerkung + Preisliste + Lager ändern). Sollten Sie ihn löschen, wird er automatisch wieder neu angelegt."
                    };
                }

                // An empty price list designation resets both designations, overwriting any
                // warehouse designation already set.
                if (string.IsNullOrWhiteSpace(marktplatz.PreislisteBezeichnung))
                {
                    marktplatzAnpassen = true;
                    marktplatz.PreislisteBezeichnung = "Preisliste";
                    marktplatz.LagerBezeichnung = "Lager";
                }

                // When the referenced warehouse is gone, an existing master warehouse of this
                // module is reused before a new one is inserted; either way the marketplace is
                // marked for saving.
                if (cn.Get<Lager>(marktplatz.LagerId) == null)
                {
                    var lager = cn.GetList<Lager>(new
                    {
                        ImportKennung = Settings.ModulKennungOptionen,
                        ImportId = "master"
                    }).FirstOrDefault();


                    if (lager == null)
                    {
                        lager = new Lager
                        {
                            ImportKennung = Settings.ModulKennungOptionen,
                            ImportId = "master",
                            HatAutomatik = 1,
                            Script = "",
                            Name = "Lager für Shopware - Shop (" + Settings.ShopURL + ")",
                            Bemerkung = "Dieses Lager wurde vom Connector für Shopware angelegt. Sie dürfen dieses Lager frei bearbeiten. Sie dürfen ebenfalls den dazugehörigen Marktplatz frei bearbeiten und ihm ein anderes Lager zuordnen."
                        };

                        // Insert returns the new key as a nullable value, taken here so the
                        // marketplace points at the new row.
                        marktplatz.LagerId = cn.Insert(lager).Value;
                        marktplatzAnpassen = true;
                    }
                    else
                    {
                        marktplatz.LagerId = lager.Id;
                        marktplatzAnpassen = true;
                    }
                }

                // The price list follows the same reuse-or-create order as the warehouse; a new
                // one gets a script setting preis and referenzPreis to null.
                if (cn.Get<Preisliste>(marktplatz.PreislisteId) == null)
                {
                    var preisliste = cn.GetList<Preisliste>(new
                    {
                        ImportKennung = Settings.ModulKennungOptionen,
                        ImportId = "master"
                    }).FirstOrDefault();


                    if (preisliste == null)
                    {
                        preisliste = new Preisliste
                        {
                            ImportKennung = Settings.ModulKennungOptionen,
                            ImportId = "master",
                            HatAutomatik = 1,
                            Script = "preis = null;\nreferenzPreis = null;",
                            Name = "Preisliste für Shopware - Shop (" + Settings.ShopURL + ")",
                            Bemerkung = "Diese Preisliste wurde vom Connector für Shopware angelegt. Sie dürfen diese Preisliste frei bearbeiten. Sie dürfen ebenfalls den dazugehörigen Marktplatz frei bearbeiten und ihm eine andere Preisliste zuordnen."
                        };

                        marktplatz.PreislisteId = cn.Insert(preisliste).Value;
                        marktplatzAnpassen = true;
                    }
                    else
                    {
                        marktplatz.PreislisteId = preisliste.Id;
                        marktplatzAnpassen = true;
                    }
                }

                if (marktplatzAnpassen)
                {
                    // Id 0 means the marketplace was created in this call, so it is inserted;
                    // warehouse and price list were inserted earlier, so their ids are already
                    // set.
                    if (marktplatz.Id == 0)
                    {
                        marktplatz.Id = cn.Insert(marktplatz).Value;
                    }
                    else
                    {
                        cn.Update(marktplatz);
                    }
                }

                return marktplatz;
            }
        }

        /// <summary>
        /// Returns true when the caller must stop, because the pong failed or registration failed,
        /// and false when the shop already knows this installation or registration succeeded.
        /// </summary>
        public static bool TesteZweiterConnector(string url, string clientId, string client_secret)
        {
            var client = new ShopwareApi.v6.ApiClient(url, clientId, client_secret);

            ShopwareApi.v6.Models.Plugin.Pong pongResult;

            try
            {
                Thread.Sleep(500);
                pongResult = client.PongResource.Get();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Beim Versuch, das Plugin sytavik ShopwareConnector Ihres Online-Shops aufzurufen ist ein Fehler aufgetreten.\n\nBitte überprüfen Sie, ob diese Plugin installiert UND aktiviert wurde.\n\n" + ex.Message, "TesteZweiterConnector - Plugin nicht gefunden (pong)", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return true;
            }

            // The fingerprint is the MD5 of the stored Kennung, the entry assembly's directory,
            // user id and computer id joined by '|'; a null Kennung adds nothing to the text.
            // Moving the program directory or switching user or computer therefore changes it.
            var aktKennung = Option.LeseOption("zaltetixSystem.Kennung", null);
            var aktProgrammverzeichnis = Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);
            var aktBenutzer = AktBenutzer.Id;
            var aktComputer = AktComputer.Id;

            var aktSumme = brideTor.Tools.CreateMD5(aktKennung + "|" + aktProgrammverzeichnis + "|" + aktBenutzer.ToString() + "|" + aktComputer.ToString());

            // A non-empty, different value means another installation is registered; the modal
            // dialog ends the process unless the user confirms, after which this installation
            // takes over.
            if (!string.IsNullOrWhiteSpace(pongResult.kennung) && pongResult.kennung != aktSumme)
            {
                var dlg = new ZweiterConnectorGefunden();
                dlg.ShowDialog();
            }

            // Also runs when the shop reports no value, which registers this installation for the
            // first time; a matching value skips registration.
            if (pongResult.kennung != aktSumme)
            {
                try
                {
                    client.VerbindeResource.Add(aktSumme);
                }
                catch
                {
                    System.Windows.MessageBox.Show("Beim Versuch, dieses zaltetix-System mit Ihrem Online-Shop zu verbinden ist ein Fehler aufgetreten. \n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.", "Allgemeiner Fehler aufgetreten", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes empty strings to the seven cache stamp options under the module's key prefix.
        /// </summary>
        public static void CacheLoeschen()
        {
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".Cache.Einheiten.Stand", "");
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".Cache.HerstellerId.Stand", "");
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".Cache.IdEuro.Stand", "");
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".Cache.KategorieKennung.Stand", "");
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".Cache.MwStSatz.Stand", "");
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".Cache.SalesChannel.Stand", "");
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".Cache.IdProductMediaFolder.Stand", "");
        }

        /// <summary>
        /// Clears cache stamps first, then ensures the marketplace, which may create rows, and then
        /// resets its article matching rows; returns true after the update and false when no
        /// marketplace is returned.
        /// </summary>
        public static bool AlleDatenNeuUebertragen()
        {
            CacheLoeschen();

            using (var cn = new Npgsql.NpgsqlConnection(DB.ConnectionString))
            {
                // ShopConnectorMarktplatz opens its own connection; this one is used only for the
                // update below.
                cn.Open();

                var marktplatz = ShopConnectorMarktplatz();

                if (marktplatz != null)
                {
                    // Built the same way SimpleCrudResolver names the table, with schema mpm:
                    // marketplace 42 gives mpm.marktplaetze_matching_00042.
                    var tabelleMatching = "mpm.marktplaetze_matching_" + marktplatz.Id.ToString("00000");

                    // Only article rows of this marketplace change: the stand becomes 1990-01-01
                    // and the five extra info columns '?'. The table name is interpolated, while
                    // the marketplace id goes in as a parameter.
                    using (var cm = new Npgsql.NpgsqlCommand($"update {tabelleMatching} set zaltetix_stand = '1990-01-01', zusatzinfo_1 = '?', zusatzinfo_2 = '?', zusatzinfo_3 = '?', zusatzinfo_4 = '?', zusatzinfo_5 = '?' where id_marktplatz = @idm and zaltetix_typ = 'artikel'", cn))
                    {
                        cm.Parameters.AddWithValue("@idm", marktplatz.Id);

                        cm.ExecuteNonQuery();
                    }

                    return true;
                }
                else return false;
            }
        }
    }
}
