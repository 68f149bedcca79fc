    /*
     * Makes sure the connector's marketplace exists in y42, together with a valid warehouse and
     * price list. The marketplace is found by the import key from Const and the import id
     * "master", and is created in memory when missing. Its warehouse and price-list ids are
     * checked in turn: an existing row is kept, otherwise an existing "master" record is reused,
     * or a new one is inserted. The marketplace itself is only inserted or updated when one of
     * these steps changed it. All reads and writes go through one Npgsql connection.
     */
    using System.Linq;
    using Dapper;
    using IdealoConnector.ISettings;
    using brideTor;
    using Newtonsoft.Json;
    using Npgsql;
    using brideTor.Models.Std;
    using static brideTor.Tools;


    namespace IdealoConnector
    {
        namespace ITools
        {
            static class Tools
            {
            /// <summary>
            /// Gibt den Marktplatz des Connectors zurueck.
            /// Legt diesen bei Bedarf im y42 an.
            /// </summary>
            public static brideTor.Models.Std.Marktplatz IdealoConnectorMarktplatz()
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
                {
                    // Set by every step that changes the marketplace in memory, so an intact
                    // marketplace is returned without any write.
                    var marktplatzAnpassen = false;
                    // Marktplatz holen
                    var marktplatz = conn
                        .GetList<brideTor.Models.Std.Marktplatz>(new { ImportKennung = Const.MARKTPLATZKENNUNG, ImportId = "master" }).FirstOrDefault();
                    if (marktplatz == null)
                    {
                        marktplatzAnpassen = true;
                        // A new marketplace starts with default ids, so the warehouse and
                        // price-list checks below look up rows for those ids and normally attach
                        // the master records.
                        marktplatz = new brideTor.Models.Std.Marktplatz
                        {
                            ImportKennung = Const.MARKTPLATZKENNUNG,
                            ImportId = "master",
                            Name = "idealo Direktkauf",
                            Bemerkung = "Dieser Marktplatz wurde vom Connector für idealo angelegt. Die Artikel dieses Marktplatzes werden mit Ihrem idealo Account synchronisiert. " +
                                        "Sie dürfen diesen Marktplatz frei bearbeiten (umbenennen, diese Bemerkung + Preisliste + Lager ändern). Sollten Sie ihn löschen, wird er automatisch wieder neu angelegt."
                        };
                    }

                    // Lager prüfen
                    if (conn.Get<Lager>(marktplatz.LagerId) == null)
                    {
                        // Reached when the marketplace has no warehouse or its warehouse was
                        // deleted. A warehouse chosen by the user is kept as long as it exists.
                        var standardlager = conn.GetList<Lager>(new { ImportKennung = Const.MARKTPLATZKENNUNG, ImportId = "master" })
                            .FirstOrDefault();
                        if (standardlager == null)
                        {
                            standardlager = new Lager
                            {
                                ImportKennung = Const.MARKTPLATZKENNUNG,
                                ImportId = "master",
                                HatAutomatik = 1,
                                Script = "",
                                Name = "Lager für idealo Direktkauf",
                                Bemerkung = "Dieses Lager wurde vom Connector für idealo angelegt. Sie dürfen dieses Lager frei bearbeiten. Sie dürfen ebenfalls den dazugehörigen " +
                                            "Marktplatz frei bearbeien und ihm ein anderes Lager zuordnen."
                            };
                            // Insert returns the new row's key, which becomes the marketplace's
                            // warehouse id.
                            marktplatz.LagerId = (long)conn.Insert(standardlager);
                            marktplatzAnpassen = true;
                        }
                        else
                        {
                            // Reuses the existing master warehouse instead of creating a second
                            // one.
                            marktplatz.LagerId = standardlager.Id;
                            marktplatzAnpassen = true;
                        }
                    }

                    // Preisliste prüfen
                    if (conn.Get<Preisliste>(marktplatz.PreislisteId) == null)
                    {
                        // Follows the same rules as the warehouse: keep an existing price list,
                        // otherwise reuse the master price list, otherwise create it.
                        var standardPreisliste = conn.GetList<Preisliste>(new { ImportKennung = Const.MARKTPLATZKENNUNG, ImportId = "master" })
                            .FirstOrDefault();
                        if (standardPreisliste == null)
                        {
                            standardPreisliste = new Preisliste
                            {
                                ImportKennung = Const.MARKTPLATZKENNUNG,
                                ImportId = "master",
                                HatAutomatik = 1,
                                Script = "preis = null;\nreferenzPreis = null;",
                                Name = "Preisliste für idealo Direktkauf",
                                Bemerkung = "Diese Preisliste wurde vom Connector für idealo angelegt. Sie dürfen diese Preisliste frei bearbeiten. Sie dürfen ebenfalls den dazugehörigen " +
                                            "Marktplatz frei bearbeien und ihm eine andere Preisliste zuordnen."
                            };
                            // Insert returns the new row's key, which becomes the marketplace's
                            // price-list id.
                            marktplatz.PreislisteId = (long)conn.Insert(standardPreisliste);
                            marktplatzAnpassen = true;
                        }
                        else
                        {
                            marktplatz.PreislisteId = standardPreisliste.Id;
                            marktplatzAnpassen = true;
                        }
                    }

                    if (marktplatzAnpassen)
                    {
                        // Id 0 marks a marketplace created earlier in this call, so it is
                        // inserted. Any other id means it came from the database and is updated.
                        if (marktplatz.Id == 0)
                        {
                            marktplatz.Id = (long)conn.Insert(marktplatz);
                        }
                        else
                        {
                            conn.Update(marktplatz);
                        }
                    }

                    // After an insert, the returned object carries the new Id.
                    return marktplatz;
                }

            }
        }

        /// <summary>
        /// MARKTPLATZKENNUNG is an expression-bodied property, so it reads
        /// Settings.ModulKennungOptionen again on each access instead of holding a fixed value.
        /// </summary>
        static class Const
            {
                /// <summary>
                /// Import key that identifies the connector's marketplace, warehouse and price
                /// list: the module's key, the same that HandleAlteOptionen gives old records.
                /// </summary>
                public static string MARKTPLATZKENNUNG => Settings.ModulKennungOptionen;
            }
        }
    }
