/*
 * Finds or creates the connector's master marketplace and makes sure that it points to a warehouse
 * and a price list that exist. Each of the three records is looked up by the module's
 * ImportKennung with ImportId "master". A missing warehouse or price list is either reused from an
 * existing master record or inserted new. The marketplace is written back only if it was created
 * or one of its references was repaired. All the queries share one Npgsql connection, which is
 * disposed when the method returns.
 */
using static Dapper.SimpleCRUD;
using GenerischerConnectorFuerShops.LorreTia;
using Npgsql;
using System.Linq;
using brideTor;
using brideTor.Models.Std;

namespace GenerischerConnectorFuerShops.BrateBex
{
    internal static class Tools
    {
        public static Marktplatz ShopConnectorMarktplatz()
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(DB.ConnectionString))
            {
                // Tracks whether mp must be saved at the end. It stays false for a loaded
                // marketplace whose warehouse and price list both still exist, so that case causes
                // no write.
                bool aendern = false;
                // If several rows match, the first row returned is used. If none match, mp is null
                // and a new marketplace is built in memory only, without an Id yet.
                Marktplatz mp = connection.GetList<Marktplatz>(new { ImportKennung = Settings.ModulKennungOptionen, ImportId = "master" }).FirstOrDefault();
                if (mp == null)
                {
                    aendern = true;

                    mp = new Marktplatz
                    {
                        ImportKennung = Settings.ModulKennungOptionen,
                        ImportId = "master",
                        Name = "generischer Connector für Shops",
                        Bemerkung = "Dieser Marktplatz wurde vom generischen Connector für Shops angelegt. Die Artikel dieses Marktplatzes werden mit einem Shop synchronisiert. "
                            + "Sie dürfen diesen Marktplatz frei bearbeiten (umbenennen, diese Bemerkung + Preisliste + Lager ändern). "
                            + "Sollten Sie ihn löschen, wird er automatisch wieder neu angelegt."
                    };
                }

                // This also runs for a freshly built marketplace, whose LagerId still has its
                // default value. A warehouse that was referenced but has since been deleted is
                // replaced in the same way.
                if (connection.Get<Lager>(mp.LagerId) == null)
                {
                    Lager lager = connection.GetList<Lager>(new { ImportKennung = Settings.ModulKennungOptionen, ImportId = "master" }).FirstOrDefault();
                    if (lager == null)
                    {
                        lager = new Lager
                        {
                            ImportKennung = Settings.ModulKennungOptionen,
                            ImportId = "master",
                            HatAutomatik = 1,
                            Script = "",
                            Name = "Lager für den generischen Connector für Shops",
                            Bemerkung = "Dieses Lager wurde vom generischen Connector für Shops angelegt. "
                            + "Sie dürfen dieses Lager frei bearbeiten. "
                            + "Sie dürfen ebenfalls den dazugehörigen Marktplatz frei bearbeien und ihm ein anderes Lager zuordnen."
                        };
                        // The key returned by Insert becomes the marketplace's LagerId.
                        mp.LagerId = (long)connection.Insert(lager);
                        aendern = true;
                    }
                    else
                    {
                        // An existing master warehouse is reused instead of creating a duplicate.
                        // aendern is set so that the changed LagerId gets saved.
                        mp.LagerId = lager.Id;
                        aendern = true;
                    }
                }

                // Works in the same order as the warehouse check: the referenced row, then an
                // existing master price list, then a new insert.
                if (connection.Get<Preisliste>(mp.PreislisteId) == null)
                {
                    Preisliste preisliste = connection.GetList<Preisliste>(new { ImportKennung = Settings.ModulKennungOptionen, ImportId = "master" }).FirstOrDefault();
                    if (preisliste == null)
                    {
                        preisliste = new Preisliste
                        {
                            ImportKennung = Settings.ModulKennungOptionen,
                            ImportId = "master",
                            HatAutomatik = 1,
                            Script = "preis = null;\nreferenzPreis = null;",
                            Name = "Preisliste für den generischen Connector für Shops",
                            Bemerkung = "Diese Preisliste wurde vom generischen Connector für Shops angelegt. "
                            + "Sie dürfen diese Preisliste frei bearbeiten. "
                            + "Sie dürfen ebenfalls den dazugehörigen Marktplatz frei bearbeien und ihm eine andere Preisliste zuordnen."
                        };
                        mp.PreislisteId = (long)connection.Insert(preisliste);
                        aendern = true;
                    }
                    else
                    {
                        mp.PreislisteId = preisliste.Id;
                        aendern = true;
                    }
                }

                if (aendern)
                {
                    // An Id of 0 means the marketplace was built here rather than loaded, so it is
                    // inserted and receives its new key. Otherwise the loaded row is updated.
                    if (mp.Id == 0)
                    {
                        mp.Id = (long)connection.Insert(mp);
                    }
                    else { connection.Update(mp); }

                }

                // Either way, the returned marketplace carries the ids that were stored or
                // repaired in this call.
                return mp;
            }
        }
    }
}
