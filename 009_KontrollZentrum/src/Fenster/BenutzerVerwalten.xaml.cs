/*
 * Shows every row of y42.benutzer in the window's grid with two flags and two icon paths per user.
 * The query fills the flags with 0 and the icons with default paths. Rows whose id is a member of
 * group "ad" then get ist_admin 1 and the manager icon. Rows whose id is a member of group "ba"
 * get ist_aktiv 1 and the online icon. The rows are edited after binding through the same
 * DataView, so the grid shows the changed values.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using brideTor;
using Npgsql;
using Clipboard = System.Windows.Clipboard;

namespace KontrollZentrum.Fenster
{
    public partial class BenutzerVerwalten : FensterMitHilfe
    {
        public BenutzerVerwalten()
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();

                Handbuch = "admin";
                HilfeDatei = "benutzer-verwalten";

                // InitializeComponent must run before dataGrid is touched, because it is what sets
                // that field.
                InitializeComponent();

                var dt = new DataTable();

                // The constant columns give the DataTable writable slots of a fixed type, so the
                // loops below can overwrite them row by row.
                using (NpgsqlCommand query = new NpgsqlCommand("select id, benutzername, 0 as ist_admin, 0 as ist_aktiv, '/KontrollZentrum;component/Resources/icons8_Person_16px.png' as usericon_source, '/KontrollZentrum;component/Resources/icons8_Offline_16px.png' as onlineicon_source from y42.benutzer", conn))
                {
                    NpgsqlDataAdapter dia = new NpgsqlDataAdapter(query);
                    dia.Fill(dt);
                }
                // WPF throws if ItemsSource is set while Items still holds entries, so the
                // collection is emptied first.
                dataGrid.Items.Clear();
                dataGrid.ItemsSource = dt.DefaultView;

                Gruppe g1 = new Gruppe("ad");

                // Each member id is compared with every row; an id that matches no row changes
                // nothing.
                foreach (int i in g1.BenutzerIds)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        if (Convert.ToInt32(row["id"]) == i)
                        {
                            row["usericon_source"] = "/KontrollZentrum;component/Resources/icons8_Manager_16px.png";
                            row["ist_admin"] = 1;
                        }
                    }
                }

                Gruppe g2 = new Gruppe("ba");

                foreach (int i in g2.BenutzerIds)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        if (Convert.ToInt32(row["id"]) == i)
                        {
                            row["onlineicon_source"] = "/KontrollZentrum;component/Resources/icons8_Online_16px.png";
                            row["ist_aktiv"] = 1;
                        }
                    }
                }
            }
        }
    }
}
