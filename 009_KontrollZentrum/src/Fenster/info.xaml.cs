/*
 * Fills the info window with the program's version, the connected data directory, and the modules
 * registered in y42.module for the current computer and user. Modules whose executable is missing
 * on disk are dropped from the list. The version shown for each remaining module is its stored
 * version with the last component cut off.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Diagnostics;
using Npgsql;

using brideTor;

namespace KontrollZentrum.Fenster
{
    /// <summary>
    /// Interaktionslogik für Info.xaml
    /// </summary>
    public partial class Info : FensterMitHilfe
    {
        public Info()
        {
            Handbuch = "benutzer";
            HilfeDatei = "info";

            InitializeComponent();

            System.Reflection.Assembly info = System.Reflection.Assembly.GetEntryAssembly();
            // The version comes from the entry assembly's file, taken from its CodeBase URI and
            // turned into a local path.
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(new System.Uri(info.GetName().CodeBase).LocalPath);
            // ProductVersion must parse as System.Version, or this constructor throws.
            Version Versionsnummer = new Version(version.ProductVersion);

            textBlock_version.Text += " " + Versionsnummer.Major.ToString() + "." + Versionsnummer.Minor.ToString() + "." + Versionsnummer.Build.ToString();
            textBlock_Datenverz.Text = "Mit diesem zaltetix-System verbundenes Datenverzeichnis: " + Datenverzeichnis.Pfad;

            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();

                DataTable module = new DataTable();

                // '0.0' only creates a text column named version. It is overwritten in the loop
                // below for every row that is kept.
                using (NpgsqlCommand cmd = new NpgsqlCommand(@"select
                                                                name_modul, name_exe, pfad_exe, version as version_int, '0.0' as version
                                                                from y42.module where id_computer = @idc and id_benutzer = @idb
                                                                order by name_modul", conn))
                {
                    cmd.Parameters.AddWithValue("@idc", AktComputer.Id);
                    cmd.Parameters.AddWithValue("@idb", AktBenutzer.Id);

                    NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(cmd);
                    adapter.Fill(module);
                }

                // starting backwards, so delete ok
                for (int x = module.Rows.Count - 1; x >= 0; x--)
                {
                    DataRow row = module.Rows[x];

                    if (!File.Exists(Path.Combine(row["pfad_exe"].ToString(), row["name_exe"].ToString())))
                        row.Delete();
                    else
                        row["version"] = row["version_int"].ToString().Remove(row["version_int"].ToString().LastIndexOf("."));
                }

                dataGrid_Module.ItemsSource = module.DefaultView;
            }
        }

        /// <summary>
        /// Closes the window.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
