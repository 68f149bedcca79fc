/*
 * Lists every row of y42.computer in the grid and marks a computer as active when at least one
 * y42.module row for it pinged within the last minute. The table starts with ist_aktiv 0 and the
 * offline icon and is bound to the grid. Each id returned by the second query then switches the
 * matching rows to 1 and the online icon.
 */
using System.Data;
using System.Linq;
using System.Windows;
using brideTor;
using Npgsql;
using Clipboard = System.Windows.Clipboard;

namespace KontrollZentrum.Fenster
{
    public partial class ComputerVerwalten : FensterMitHilfe
    {
        public ComputerVerwalten()
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {

                conn.Open();

                Handbuch = "admin";
                HilfeDatei = "computer-verwalten";

                InitializeComponent();

                var dt = new DataTable();

                using (NpgsqlCommand query = new NpgsqlCommand("select id, name as computername, 0 as ist_aktiv, '/KontrollZentrum;component/Resources/icons8_Offline_16px.png' as onlineicon_source from y42.computer", conn))
                {
                    NpgsqlDataAdapter dia = new NpgsqlDataAdapter(query);
                    dia.Fill(dt);
                }
                dataGrid.ItemsSource = dt.DefaultView;

                // The one-minute cutoff comes from the database clock through y42.utc_now, not
                // from this machine's time.
                using (NpgsqlCommand query = new NpgsqlCommand("select id_computer from y42.module where ping >= (y42.utc_now() + interval '-1 minute')", conn))
                {
                    using (NpgsqlDataReader dr = query.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Ids are compared as strings, so both sides must format the same way;
                            // a computer with several fresh modules is simply marked again.
                            string cid = dr["id_computer"].ToString();

                            foreach (DataRow row in dt.Rows)
                            {
                                if (row["id"].ToString() == cid)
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
    }
}
