/*
 * Lists each module name found in y42.module once, together with the highest version recorded for
 * it across all rows. Names are loaded first. For each name, one reused command reads all of that
 * module's versions and keeps the largest one.
 */
using System;
using System.Data;
using System.Windows;
using Npgsql;

using brideTor;

namespace KontrollZentrum.Fenster
{
    /// <summary>
    /// Interaktionslogik für ModuleVerwalten.xaml
    /// </summary>
    public partial class ModuleVerwalten : FensterMitHilfe
    {
        public ModuleVerwalten()
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {

                conn.Open();

                Handbuch = "admin";
                HilfeDatei = "module-verwalten";

                InitializeComponent();

                DataTable tabelle = new DataTable();

                // '0.0' only adds a text column named version. Every row gets its real value in
                // the loop below.
                using (NpgsqlCommand cmd = new NpgsqlCommand("select distinct name_modul, '0.0' as version from y42.module order by name_modul asc", conn))
                {
                    NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(cmd);
                    adapter.Fill(tabelle);
                }

                // per module, get the latest version if installed at multiple computers
                using (NpgsqlCommand cmd = new NpgsqlCommand("select distinct version from y42.module where name_modul = @mod", conn))
                {
                    // The same command is run once per module, and only the parameter value
                    // changes between runs.
                    cmd.Parameters.Add("@mod", NpgsqlTypes.NpgsqlDbType.Varchar);

                    foreach (DataRow row in tabelle.Rows)
                    {
                        string tempVersion = "0.0.0.0";

                        cmd.Parameters["@mod"].Value = row["name_modul"];

                        // The reader is disposed at the end of each iteration before the command
                        // runs again on the same connection.
                        using (NpgsqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Version tempVer = new Version(reader["version"].ToString());

                                if (tempVer.CompareTo(new Version(tempVersion)) > 0)
                                    tempVersion = reader["version"].ToString();
                            }
                        }

                        row["version"] = tempVersion.Remove(tempVersion.LastIndexOf("."));
                    }
                }

                dataGrid_Module.ItemsSource = tabelle.DefaultView;
            }
        }
    }
}
