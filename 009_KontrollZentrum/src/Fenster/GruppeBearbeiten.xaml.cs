/*
 * Edits one group and its member list in the y42 tables of a PostgreSQL database, and adds two
 * one-way WPF value converters. The constructor loads the group row, then fills two list boxes:
 * users who belong to the group and all other users, so each user starts in exactly one list. The
 * user moves entries between the lists with the middle buttons, which keeps the enabled state of
 * those buttons current through UpdateGui. Saving writes the group row first, which yields the id
 * for a new group, and then rewrites the group's whole membership from the members list inside one
 * transaction.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using brideTor;

namespace KontrollZentrum.Fenster
{
    public partial class GruppeBearbeiten : FensterMitHilfe
    {
        /// <summary>
        /// Id of the group being edited; a value below 1 means a new group, which saving inserts
        /// and then replaces with the id the database returns.
        /// </summary>
        int GruppenId;
        /// <summary>
        /// System key read from the group row; the value "ad" makes name and remark read-only and
        /// blocks saving while the current user sits in the non-members list.
        /// </summary>
        readonly string SysKey;

        #region Anzeige
        #region ctor
        /// <summary>
        /// If no row matches the id, SysKey stays null and both text boxes stay empty, so the
        /// window acts on an unnamed group.
        /// </summary>
        public GruppeBearbeiten(int id)
        {
            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                connection.Open();
                GruppenId = id;

                // Help properties from the base window are set before InitializeComponent, ahead
                // of any of its use of them.
                Handbuch = "admin";
                HilfeDatei = "gruppen-verwalten#gruppe-bearbeiten";

                this.InitializeComponent();

                // Both lists hold BenutzerItem objects and show only their BenutzerName.
                listBox_Benutzer.DisplayMemberPath = "BenutzerName";
                listBox_Mitglieder.DisplayMemberPath = "BenutzerName";

                using (var command = new NpgsqlCommand("select * from y42.gruppen where id = @idg", connection))
                {
                    command.Parameters.AddWithValue("@idg", GruppenId);
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            SysKey = reader["sys_key"].ToString();
                            textBox_Name.Text = reader["name"].ToString();
                            textBox_Bemerkung.Text = reader["bemerkung"].ToString();
                        }
                        reader.Close();
                    }
                }

                // Members are loaded first, then every other user, and UpdateGui runs last so the
                // buttons match the filled lists.
                this.FuelleMitglieder();
                this.FuelleRest();
                this.UpdateGui();
            }

        }

        /// <summary>
        /// Adds one BenutzerItem to the members list for each row of the user–group relation that
        /// points at GruppenId.
        /// </summary>
        private void FuelleMitglieder()
        {
            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand("select b.id, b.benutzername from y42.benutzer b, y42.benutzer_gruppen_r r where b.id = r.id_benutzer and r.id_gruppe = @idg", connection))
                {
                    command.Parameters.AddWithValue("@idg", GruppenId);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            listBox_Mitglieder.Items.Add(new BenutzerItem() { BenutzerName = reader["benutzername"].ToString(), Id = Convert.ToInt32(reader["id"]) });
                        }
                        reader.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Adds every user whose id is not in this group's relation rows, so it is the complement
        /// of FuelleMitglieder's result; for a new group with id 0, all users land here.
        /// </summary>
        private void FuelleRest()
        {
            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand("select b.id, b.benutzername from y42.benutzer b where b.id NOT IN (select b.id from y42.benutzer b, y42.benutzer_gruppen_r r where b.id = r.id_benutzer and r.id_gruppe = @idg)", connection))
                {
                    command.Parameters.AddWithValue("@idg", GruppenId);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            listBox_Benutzer.Items.Add(new BenutzerItem() { BenutzerName = reader["benutzername"].ToString(), Id = Convert.ToInt32(reader["id"]) });
                        }
                        reader.Close();
                    }
                }
            }
        }
        #endregion

        #region Interaktion

        #region ... Unten
        /// <summary>
        /// Saves the window: writes the group row, replaces the membership, then closes; on the
        /// "ad" group it may instead undo a change and return without saving.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                connection.Open();

                // Looks in the non-members list for an entry whose name equals
                // AktBenutzer.BenutzerName; if found, moves it back to the members, shows the
                // message and returns without writing anything.
                if (SysKey == "ad")
                {
                    BenutzerItem found = null;
                    foreach (BenutzerItem item in listBox_Benutzer.Items)
                    {
                        if (item.BenutzerName == AktBenutzer.BenutzerName)
                        {
                            found = item;
                            break;
                        }
                    }
                    if (found != null)
                    {
                        listBox_Mitglieder.Items.Add(found);
                        listBox_Benutzer.Items.Remove(found);

                        MessageBox.Show("Sie können sich - aus Sicherheitsgründen - nicht selbst aus der Gruppe [Administratoren] entfernen.\n\n" +
                                        "Aus diesem Grunde wurden Sie wieder zur Gruppe hinzugefügt", "Administratoren benötigt", MessageBoxButton.OK, MessageBoxImage.Hand);

                        return;
                    }
                }

                // One command serves both cases: an insert that returns the new id, or an update
                // keyed by the existing id.
                using (var command = new NpgsqlCommand("", connection))
                {
                    if (GruppenId < 1)
                    {
                        command.CommandText = "insert into y42.gruppen (name, bemerkung) values (@name, @bemerkung) returning id ";
                    }
                    else
                    {
                        command.CommandText = "update y42.gruppen set name = @name, bemerkung = @bemerkung where id = @id";
                        command.Parameters.AddWithValue("@id", GruppenId);
                    }
                    // Name and remark are passed through MaxStr with 50 and 1000 before being
                    // sent.
                    command.Parameters.AddWithValue("@name", textBox_Name.Text.MaxStr(50));
                    command.Parameters.AddWithValue("@bemerkung", textBox_Bemerkung.Text.MaxStr(1000));

                    // Only an insert returns a row here; an update yields null, which
                    // Convert.ToInt32 turns into 0, and that value is used only when GruppenId was
                    // below 1.
                    int newId = Convert.ToInt32(command.ExecuteScalar());

                    if (GruppenId < 1)
                    {
                        GruppenId = newId;
                    }
                }

                // Deleting all relation rows and inserting one per current member runs in one
                // transaction, so if any statement throws, the transaction is disposed without
                // Commit and the old membership stays.
                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = new NpgsqlCommand("", connection, transaction))
                    {
                        command.CommandText = "delete from y42.benutzer_gruppen_r where id_gruppe = @idg";
                        command.Parameters.AddWithValue("@idg", GruppenId);
                        command.ExecuteNonQuery();

                        command.CommandText = "insert into y42.benutzer_gruppen_r (id_benutzer, id_gruppe) values (@idb, @idg)";
                        // The @idb parameter is created once as bigint and only its value changes
                        // per member, while @idg keeps the group id from the delete.
                        command.Parameters.Add("@idb", NpgsqlTypes.NpgsqlDbType.Bigint);

                        foreach (BenutzerItem item in listBox_Mitglieder.Items)
                        {
                            command.Parameters["@idb"].Value = item.Id;
                            command.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                }

                // The window closes only after the commit succeeded; any exception earlier leaves
                // it open.
                this.Close();
            }
        }

        #endregion
        #region ... Oben
        /// <summary>
        /// Keeps the window title in step with the name box, e.g. "Gruppe [Buchhaltung]".
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.Title = "Gruppe [" + textBox_Name.Text + "]";
        }

        #endregion

        #region ... Mitte
        private void Button_fuegeEin_Click(object sender, RoutedEventArgs e)
        {
            this.MoveSelectedItems(listBox_Benutzer, listBox_Mitglieder);
        }

        private void Button_entferne_Click(object sender, RoutedEventArgs e)
        {
            this.MoveSelectedItems(listBox_Mitglieder, listBox_Benutzer);
        }

        private void Button_fuegeEinAlle_Click(object sender, RoutedEventArgs e)
        {
            this.MoveAllItems(listBox_Benutzer, listBox_Mitglieder);
        }

        private void Button_entferneAlle_Click(object sender, RoutedEventArgs e)
        {
            this.MoveAllItems(listBox_Mitglieder, listBox_Benutzer);
        }

        /// <summary>
        /// Always takes the first selected item, because removing an item from Items also drops it
        /// from SelectedItems; this shrinks the selection each turn and avoids enumerating a
        /// collection while it changes.
        /// </summary>
        private void MoveSelectedItems(ListBox lstFrom, ListBox lstTo)
        {
            while (lstFrom.SelectedItems.Count > 0)
            {
                Object item = lstFrom.SelectedItems[0];
                lstTo.Items.Add(item);
                lstFrom.Items.Remove(item);
            }
            this.UpdateGui();
        }

        /// <summary>
        /// Enumerating lstFrom.Items while adding to the other list is allowed because lstFrom is
        /// not modified until the single Clear after the loop.
        /// </summary>
        private void MoveAllItems(ListBox lstFrom, ListBox lstTo)
        {
            foreach (Object item in lstFrom.Items)
            {
                lstTo.Items.Add(item);
            }
            lstFrom.Items.Clear();
            this.UpdateGui();
        }

        /// <summary>
        /// Single-move buttons need a selection in their source list, and move-all buttons need at
        /// least one item in it.
        /// </summary>
        private void UpdateGui()
        {
            button_fuegeEin.IsEnabled = listBox_Benutzer.SelectedItems.Count > 0;
            button_fuegeEinAlle.IsEnabled = listBox_Benutzer.Items.Count > 0;

            button_entferne.IsEnabled = listBox_Mitglieder.SelectedItems.Count > 0;
            button_entferneAlle.IsEnabled = listBox_Mitglieder.Items.Count > 0;
        }

        private void ListBox_Mitglieder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateGui();
        }

        private void ListBox_Benutzer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateGui();
        }
        #endregion
        #region ... Rest
        /// <summary>
        /// On the "ad" group the text boxes become read-only, so focus moves to the first member
        /// instead of the name box.
        /// </summary>
        private void FensterMitHilfe_Loaded(object sender, RoutedEventArgs e)
        {
            if (SysKey == "ad")
            {
                textBox_Name.IsReadOnly = true;
                textBox_Bemerkung.IsReadOnly = true;
            }

            if(textBox_Name.IsReadOnly == false)
            {
                textBox_Name.Focus();
            }
            else
            {
                listBox_Mitglieder.Focus();
                listBox_Mitglieder.SelectedIndex = 0;
            }
        }
        #endregion

        #endregion
        #endregion
    }

    /// <summary>
    /// Formats a DateTime in local time by how close it lies to now; any other value becomes an
    /// empty string, and ConvertBack is not supported.
    /// </summary>
    public class DatumTextConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is DateTime)
            {
                DateTime now = DateTime.Now;
                // ToLocalTime leaves a Local value unchanged and treats an Unspecified value as
                // UTC.
                DateTime akt = ((DateTime)value).ToLocalTime();
                string strFormat = "";

                // Same calendar day shows only the time, e.g. "14:05".
                if (now.Date == akt.Date)
                {
                    strFormat = "HH:mm";
                }
                else
                {
                    if (now.Year == akt.Year)
                    {
                        // Week numbers use the binding culture's calendar with four-day first
                        // weeks starting on Monday.
                        int currentWeek = culture.Calendar.GetWeekOfYear(now, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                        int akttWeek = culture.Calendar.GetWeekOfYear(akt, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);

                        if (currentWeek == akttWeek)
                        {
                            strFormat = "ddd HH:mm";
                        }
                        else if (currentWeek - 1 <= akttWeek)
                        {
                            strFormat = "ddd dd.MM";
                        }
                        else
                        {
                            // Two or more weeks back in the same year, and any other year, get the
                            // full date such as "03.02.2023".
                            strFormat = "dd.MM.yyyy";
                        }
                    }
                    else
                    {
                        strFormat = "dd.MM.yyyy";
                    }
                }
                return ((DateTime)value).ToLocalTime().ToString(strFormat);
            }
            return "";
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Passes the bound value, or null when it is not a string, to MaxStr with a limit of 300;
    /// binding back throws NotSupportedException.
    /// </summary>
    public class SubStrConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return StringExtensions.MaxStr(value as string, 300);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
