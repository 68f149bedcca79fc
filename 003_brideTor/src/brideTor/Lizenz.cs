/*
 * Decides at startup whether the program may write, runs read-only or exits, based on licenses
 * stored in y42.lizenzen and on a count of recently active module sessions. TesteLizenz first
 * calls AktualisiereLizenzDatenVomServer, which asks the REST license server about each stored
 * license and falls back to the locally stored encrypted copy when the server fails.
 * SchreibeLizenz then either rewrites or removes each row. Next TesteLizenz compares the summed
 * seat count with the other live sessions and, when seats are short, leads through dialogs to
 * activation or to Environment.Exit. Licenses are stored as a pipe-separated string encrypted by
 * VerschluesselungAES, so CodiereLizenzDaten and DecodiereLizenzDaten must keep the same field
 * order.
 */
using Newtonsoft.Json;
using Npgsql;
using RestSharp;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using brideTor.MsgDialoge;



namespace brideTor
{
    /// <summary>
    /// Static, so ReadOnlyModus and Edition are shared process-wide, and every method opens its own
    /// NpgsqlConnection from DB.ConnectionString rather than sharing one.
    /// </summary>
    public static class Lizenz
    {
        /// <summary>
        /// Base address for both REST calls; the license number or activation key is appended as
        /// the resource path, with GET used for lookup and PUT for activation.
        /// </summary>
        private const string SERVERURL = "https://lic.vendor.example/v1.0.0/";
        /// <summary>
        /// Stays true until TesteLizenz finds a free seat or an activation succeeds; the
        /// expired-license path sets it to true explicitly before returning.
        /// </summary>
        public static bool ReadOnlyModus { get; private set; } = true; // Vorerst annehmen, dass es readonly ist
        /// <summary>
        /// Only BerechneEdition changes this, and it keeps the smallest code found, so 90000
        /// remains whenever no stored number maps to a known letter.
        /// </summary>
        public static int Edition { get; private set; } = 90000; // Vorerst annehmen, dass Version 90000 installiert ist, d.h. demo

        /// <summary>
        /// Kennung dieser Installation (wird für die End to End Lizenzierung benötigt)
        /// </summary>
        public static string Installationskennung
        {
            // Reading this property can write: on first access a new GUID is stored, and the value
            // is then read back, so the caller gets whatever the option table holds rather than
            // the GUID just generated.
            get
            {
                // Kennung aus der Optionstabelle lesen
                string installationskennung = Option.LeseOption("zaltetixSystem.Kennung", null);
                if (string.IsNullOrWhiteSpace(installationskennung))
                {
                    // noch nicht vorhanden, neue Kennung anlegen und in Optionstabelle schreiben
                    Option.SchreibeOptionWennSieNichtExistiert("zaltetixSystem.Kennung", 0, 0, "", Guid.NewGuid().ToString());
                    // und erneut lesen
                    installationskennung = Option.LeseOption("zaltetixSystem.Kennung", null);
                }
                // SchreibeLizenz compares this value with a license's own Installationskennung to
                // decide whether the license belongs to this installation.
                return installationskennung;
            }
        }

        /// <summary>
        /// Wird nach DB-Konnektierung aufgerufen
        /// Prüft, ob runterladbare Lizenz vorhanden ist
        /// Die Anzahl erlaubter User aus dieser Lizenz wird ausgewertet
        /// Im ReadOnly Modus: Kein Tabellenzugriff möglich
        /// Im normalen Modus: Tabellenzugriff und Speichern möglich
        /// </summary>
        public static void TesteLizenz(string programmKennung, string prefix)
        {
            // Von vorherigem Lauf her vorhanden Lizenz?
            string lizenzVorhanden = Option.LeseOption("zaltetixSystem.LizenzVorhanden", programmKennung, "0");

            // Lizenzinformationen vom Lizenzserver aktualisieren
            AktualisiereLizenzDatenVomServer(programmKennung);

            // Opened only after the server refresh has rewritten y42.lizenzen, so rows removed
            // there as foreign or expired no longer count toward the sum below.
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();

                // Anzahl der an der jeweiligen Datenbank registrierten Lizenzen
                int anz_registrierte_lizenzen = 0;
                // Adds the seats of all rows for this program, e.g. two licenses with 3 and 2
                // users give 5.
                using (NpgsqlCommand cmdAnzLiz = new NpgsqlCommand("select sum(anz_benutzer) from y42.lizenzen where programm = @prog", conn))
                {
                    cmdAnzLiz.Parameters.AddWithValue("@prog", programmKennung);
                    object summe = cmdAnzLiz.ExecuteScalar();
                    // With no rows SUM yields NULL, which arrives as DBNull, so the seat count
                    // stays 0 and the dialog branch is taken.
                    if (summe != null && !DBNull.Value.Equals(summe))
                    {
                        anz_registrierte_lizenzen = Convert.ToInt32(cmdAnzLiz.ExecuteScalar());
                    }
                }

                // Nachsehen, ob maximale Benutzeranzahl noch nicht erreicht ist
                // Anzahl der Benutzer mit diesem Modul ohne diesen Aufruf
                string pfad = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath);
                // The entry assembly's folder, together with the user and computer ids, identifies
                // this running instance so that it can be left out of the count.
                int anz_benutzer_des_moduls = 0;
                // Counts y42.module rows for this program pinged within the last two minutes,
                // excluding only the row where user, executable folder and computer all match this
                // instance; the same user on another computer or from another folder still counts.
                using (NpgsqlCommand cmdAnzBen = new NpgsqlCommand("select count(id_benutzer) as anz " +
                    "from y42.module where (ping >= (y42.utc_now() + interval '-2 minutes')) and (name_modul = @prog)" +
                    "and (" +
                    "  (id_benutzer != @idb) or " +
                    " (pfad_exe != @pfad) or " +
                    "(id_computer != @idc)" +
                    ")", conn))
                {
                    cmdAnzBen.Parameters.AddWithValue("@prog", programmKennung);
                    cmdAnzBen.Parameters.AddWithValue("@idb", AktBenutzer.Id);
                    cmdAnzBen.Parameters.AddWithValue("@pfad", pfad);
                    cmdAnzBen.Parameters.AddWithValue("@idc", AktComputer.Id);
                    // COUNT always returns a value, so this conversion needs no null check.
                    anz_benutzer_des_moduls = Convert.ToInt32(cmdAnzBen.ExecuteScalar());
                }
                // The +1 is this session: with 5 seats and 4 other live sessions, 5 <= 5 grants
                // write access; with 5 other sessions, 6 > 5 takes the else branch.
                if (anz_benutzer_des_moduls + 1 <= anz_registrierte_lizenzen)
                {

                    // Lizenz vorhanden oder gültig:
                    // VollversionsDaten ausfüllen
                    ReadOnlyModus = false;
                    // Edition is recomputed only on the paths that grant write access; the
                    // read-only return leaves it unchanged.
                    BerechneEdition(programmKennung);
                    return;
                }
                else
                {
                    // Keine gültige Online-Lizenz vorhanden

                    // Sind Lizenzen vorhanden, aber die maximale Benutzeranzahl erreicht?
                    if (anz_registrierte_lizenzen > 0)
                    {
                        // Seats exist but all are in use; after this dialog closes there is no
                        // return, so control still falls through to the activation dialog.
                        KeineLizenzVorhanden keineLizenzVorhanden = new KeineLizenzVorhanden(programmKennung, anz_registrierte_lizenzen);
                        keineLizenzVorhanden.ShowDialog();
                    }
                    else
                    {
                        // Wenn in vorherigem Lauf eine Lizenz vorhanden
                        if (lizenzVorhanden == "1")
                        {
                            // Reached only when no seats are registered now although the stored
                            // flag says a license existed in a previous run.
                            LizenzAbgelaufen lizenzAbgelaufen = new LizenzAbgelaufen(programmKennung);
                            lizenzAbgelaufen.ShowDialog();

                            // The dialog's own ReadOnlyModus property decides between continuing
                            // read-only and going on to the activation dialog.
                            if (lizenzAbgelaufen.ReadOnlyModus)
                            {
                                // Falls die Lizenz für das Programm nicht verlängert werden soll
                                ReadOnlyModus = true;
                                return;
                            }
                        }
                    }

                    // Dialog zum Aktivieren einer Lizenz anzeigen
                    LizenzAktivieren ctl = new LizenzAktivieren(prefix, Installationskennung, programmKennung);
                    // ShowDialog blocks until the user closes the window, so LizenzAktiviert is
                    // final when it is checked next.
                    ctl.ShowDialog();

                    // Nach Ausführung des Lizenzaktivierens-Dialogfensters nochmal prüfen
                    if (!ctl.LizenzAktiviert)
                    {
                        // Lizenz nicht neu aktiviert, dann Programm jetzt schließen
                        Environment.Exit(0);
                    }

                    // Lizenz wurde neu freigeschaltet => Voll berechtigt
                    BerechneEdition(programmKennung);
                    // Set only once BerechneEdition has run, so Edition is current when write
                    // access is granted.
                    ReadOnlyModus = false;
                    // The flag is written only on the first successful activation; from then on a
                    // run with no seats first shows the expired-license dialog.
                    if (lizenzVorhanden == "0")
                    {
                        // Stored per program id, so each module keeps its own flag.
                        Option.SchreibeOption("zaltetixSystem.LizenzVorhanden", programmKennung, "1");
                    }
                }
            }
        }

        /// <summary>
        /// Ersetzt die gespeicherte lokale Lizenz durch die online bekannte Lizenz 
        /// </summary>
        public static void AktualisiereLizenzDatenVomServer(string programmKennung)
        {
            // Zum aktuell geprüften Programm die lokal gespeicherten Lizenzen prüfen und wenn neuere online existieren, diese holen
            // und zum prüfen der Online-Lizenzen nutzen
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {
                // A connection with an open reader cannot run another command, so the delete below
                // uses a second connection and SchreibeLizenz opens its own.
                conn.Open();
                // Each stored row is checked separately, one server request per license number.
                using (NpgsqlCommand cmd = new NpgsqlCommand("select nummer, lic from y42.lizenzen where programm = @prog", conn))
                {
                    cmd.Parameters.AddWithValue("@prog", programmKennung);
                    using (NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default))
                    {
                        while (dr.Read())
                        {
                            string nr = dr["nummer"].ToString();
                            string licDatenLokal = dr["lic"].ToString();
                            // ServerProblem covers network, parse and checksum failures and
                            // triggers the local fallback; an unknown number comes back expired
                            // instead, and SchreibeLizenz then removes it.
                            LizenzDaten lic = HoleLizenzDatenVomServer(nr);
                            if (lic.ServerProblem)
                            {
                                // Dekodieren der lokalen LizenzDaten 
                                lic = DecodiereLizenzDaten(licDatenLokal);
                                // DecodiereLizenzDaten leaves Nummer null when decryption yields
                                // an empty string, which is the only sign of an unusable local
                                // copy.
                                if (lic.Nummer == null) // dann ist Decodierung fehlgeschlagen
                                {
                                    // Dann lokale Lizenz entfernen
                                    using (NpgsqlConnection conn2 = new NpgsqlConnection(DB.ConnectionString))
                                    {
                                        conn2.Open();
                                        // Removes every row of this program, not only the current
                                        // one, while the outer reader is still iterating.
                                        using (NpgsqlCommand cmd2 = new NpgsqlCommand("delete from y42.lizenzen where programm = @prog", conn2))
                                        {
                                            cmd2.Parameters.AddWithValue("@prog", programmKennung);
                                            cmd2.ExecuteNonQuery();
                                        }
                                        conn2.Close();
                                    }
                                }
                                else
                                {
                                    // Lokale LizenzDaten anwenden (genutzt, wenn es Server gerade nicht gibt)
                                    SchreibeLizenz(lic);
                                }
                            }
                            else
                            {
                                // Online LizenzDaten anwenden
                                SchreibeLizenz(lic);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Edition anhand der Lizenznummern ermitteln
        /// </summary>
        private static void BerechneEdition(string programmKennung)
        {
            // Starts at the demo code; any recognised license lowers it.
            int edition = 90000; // Annahme: Demo
            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand("select nummer, lic from y42.lizenzen where programm = @prog", conn))
                {
                    cmd.Parameters.AddWithValue("@prog", programmKennung);
                    using (NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default))
                    {
                        while (dr.Read())
                        {
                            string nr = dr["nummer"].ToString();
                            // Numbers shorter than seven characters are skipped; the seventh
                            // character (index 6) selects the code, e.g. a number whose seventh
                            // character is 'S' gives 300.
                            if (nr.Length >= 7)
                            {
                                int e = 90000;
                                switch (nr[6])
                                {
                                    case 'U':
                                        e = 100;
                                        break;
                                    case 'L':
                                        e = 200;
                                        break;
                                    case 'S':
                                        e = 300;
                                        break;
                                    case 'P':
                                        e = 400;
                                        break;
                                    case 'E':
                                        e = 500;
                                        break;
                                    default:
                                        e = 90000;
                                        break;
                                }
                                // Keeps the smallest code: rows giving 300 and 100 yield 100,
                                // while an unknown letter yields 90000 and never lowers the
                                // result.
                                if (edition > e)
                                    edition = e;
                            }
                        }
                        // Written even when no row matched, which resets Edition to 90000.
                        Edition = edition;
                    }
                }
            }
        }


        /// <summary>
        /// Lizenzdaten vom Klartext in das Lizenzobjekt übertragen
        /// </summary>
        /// <param name="lizenzDatenStr">Lizenzdaten als codierter String</param>
        /// <returns>Geladenes Lizenzdaten Objekt</returns>
        private static LizenzDaten DecodiereLizenzDaten(string lizenzDatenStr)
        {
            //Lizenzdatei dekodieren (wenn leer, dann ist die Lizenz ungültig / Problem)
            lizenzDatenStr = VerschluesselungAES.Decodiere(lizenzDatenStr);

            // Lizenzdatei in die Parameter schreiben
            LizenzDaten ld = new LizenzDaten();


            // An empty decryption result returns a LizenzDaten with Nummer null, which
            // AktualisiereLizenzDatenVomServer treats as failure.
            if (!string.IsNullOrWhiteSpace(lizenzDatenStr))
            {

                // Expects at least ten fields in the order CodiereLizenzDaten writes them; fewer
                // fields make the indexing below throw IndexOutOfRangeException.
                string[] s = lizenzDatenStr.Split('|');

                ld.Nummer = s[0];
                try
                {
                    // A non-numeric count becomes 0, so such a license contributes no seats to the
                    // sum in TesteLizenz.
                    ld.Anz_benutzer = Convert.ToInt32(s[1]);
                }
                catch
                {
                    ld.Anz_benutzer = 0;
                }
                ld.Programm = s[2];
                ld.Text = s[3];
                string aam = s[4];
                // TryParse uses the current culture, as does the DateTime-to-string conversion in
                // CodiereLizenzDaten.
                if (!string.IsNullOrWhiteSpace(aam) && DateTime.TryParse(aam, out DateTime am))
                {
                    ld.Aktiviert_am = am;
                }
                ld.Dauer = s[5];
                string bis = s[6];

                if (!string.IsNullOrWhiteSpace(bis))
                {
                    if (DateTime.TryParse(bis, out DateTime b))
                    {
                        ld.Gueltig_bis = b;
                        // Compared by date only, so a license ending today is still valid; this
                        // local path has none of the ten-day grace the server path applies.
                        if (ld.Gueltig_bis.Value.Date < DateTime.Now.Date)
                        {
                            ld.LizenzAbgelaufen = true;
                        }
                    }
                    else
                    {
                        // An unparseable end date counts as expired, while an empty one means no
                        // end date and never expires.
                        ld.LizenzAbgelaufen = true;
                    }
                }
                ld.Installationskennung = s[7];
                // Empty Daten becomes null, which SchreibeLizenz then stores as SQL NULL.
                if (string.IsNullOrWhiteSpace(s[8]))
                    ld.Daten = null;
                else
                    ld.Daten = s[8];
                // The tenth field overwrites the Text read from the fourth; empty or the single
                // control character 0x01 gives null.
                if (string.IsNullOrWhiteSpace(s[9]) || s[9] == "\x01")
                    ld.Text = null;
                else
                    ld.Text = s[9];
            }

            return ld;
        }


        /// <summary>
        /// Lizenzdaten in Codierungsformat übertragen
        /// </summary>
        /// <param name="lic">Die Lizenz die Codiert wird</param>
        /// <returns>Codierte Lizenz</returns>
        private static string CodiereLizenzDaten(LizenzDaten lic)
        {
            // Pipes inside Programm, Text and Daten become spaces so that the split keeps field
            // positions; null values become empty fields, DateTime values use current-culture
            // formatting, and the trailing pipe adds an eleventh, empty field.
            string lizenzDatenStr = string.Concat(lic.Nummer,
                "|", lic.Anz_benutzer,
                "|", lic.Programm?.Replace("|", " "),
                "|", lic.Text?.Replace("|", " "),
                "|", lic.Aktiviert_am,
                "|", lic.Dauer,
                "|", lic.Gueltig_bis,
                "|", lic.Installationskennung,
                "|", lic.Daten?.Replace("|", " "),
                "|", lic.Text?.Replace("|", " "),
                "|"
                );
            // This encrypted string is what SchreibeLizenz stores in the lic column and what the
            // offline fallback decodes.
            string lic2 = VerschluesselungAES.Codiere(lizenzDatenStr);
            return lic2;
        }



        /// <summary>
        /// Holt neue Lizenzdaten vom Online-Lizenzserver
        /// </summary>
        public static LizenzDaten HoleLizenzDatenVomServer(string lizenzNummer)
        {
            try
            {
                // A fresh GUID per request goes into the checksum below, so a response recorded
                // for an earlier request does not match.
                Guid ping = Guid.NewGuid();
                RestClient client = new RestClient(SERVERURL);
                RestRequest rq = new RestRequest(lizenzNummer, Method.GET);
                rq.AddParameter("ping", ping);
                // Any exception here or below, such as a network failure or a null or malformed
                // body, ends in the catch and becomes ServerProblem.
                IRestResponse response = client.Execute(rq);
                ResLizenzServer erglic = JsonConvert.DeserializeObject<ResLizenzServer>(response.Content);
                LizenzDaten l = erglic.Lizenz;
                string status = erglic.Status;
                string check = erglic.Check;
                // An unknown number is reported as expired rather than as a server problem, so the
                // caller passes it to SchreibeLizenz, which deletes its row.
                if (status == "nicht_gefunden")
                {
                    return new LizenzDaten
                    {
                        Nummer = lizenzNummer,
                        LizenzAbgelaufen = true
                    };
                }
                else if (l == null || status != "erfolg")
                {
                    return new LizenzDaten()
                    {
                        ServerProblem = true
                    };
                }
                // Muss geändert werden, wenn in Function auf dem Server geändert
                string geheim = "<LICENSE_CHECK_SECRET>";
                // Rebuilds an MD5 over the license fields in this fixed order, with dates
                // formatted as yyyy-MM-dd HH:mm:ss, nulls as empty text, then the ping and the
                // shared secret; it is compared case-insensitively with Check, so any field that
                // differs from what the server hashed rejects the whole response.
                if (Tools.CreateMD5((l.Aktiviert_am != null ? l.Aktiviert_am.Value.ToString("yyyy-MM-dd HH:mm:ss") : "")
                        + "|" + (l.Text != null ? l.Text.ToString() : "")
                        + "|" + (l.Daten != null ? l.Daten.ToString() : "")
                        + "|" + (l.Installationskennung != null ? l.Installationskennung.ToString() : "")
                        + "|" + (l.Dauer != null ? l.Dauer.ToString() : "")
                        + "|" + (l.Nummer != null ? l.Nummer.ToString() : "")
                        + "|" + l.Anz_benutzer.ToString()
                        + "|" + (l.Programm != null ? l.Programm.ToString() : "")
                        + "|" + (l.Gueltig_bis != null ? l.Gueltig_bis.Value.ToString("yyyy-MM-dd HH:mm:ss") : "")
                        + "|" + ping
                        + "|" + geheim).ToUpper() != check.ToUpper())
                {
                    return new LizenzDaten()
                    {
                        ServerProblem = true
                    };
                }
                if (l.Gueltig_bis != null)
                {
                    // Ten days of grace: with Gueltig_bis on the 1st, the license counts as
                    // expired only once the current time is past midnight starting the 11th.
                    if (l.Gueltig_bis.Value.Date < DateTime.Now.Subtract(new TimeSpan(10, 0, 0, 0)))// 10 Tage Kulanz
                        l.LizenzAbgelaufen = true;
                }
                return l;
            }
            catch (Exception)
            {
                return new LizenzDaten()
                {
                    ServerProblem = true
                };
            }
        }


        /// <summary>
        /// Aktiviert die neue Lizenznummer Online mit der übergebenen Installationskennung
        /// </summary>
        /// <param name="aktivierungsSchluessel">Lizenznummer (neue)</param>
        /// <param name="installatonsKennung">Installationskennung</param>
        /// <returns>Neue Lizenznummer oder leer, wenn der Lizenzserver nicht erreichbar ist</returns>
        public static string AktiviereLizenz(string aktivierungsSchluessel, string installatonsKennung, bool test)
        {
            RestClient client = new RestClient(SERVERURL);
            RestRequest rq = new RestRequest(aktivierungsSchluessel, Method.PUT);
            rq.AddParameter("kennung", installatonsKennung);
            // Adds test=1 only when requested; the key and installation id are always sent.
            if (test)
                rq.AddParameter("test", 1);
            try
            {
                IRestResponse response = client.Execute(rq);
                // Only transport failures return empty here; any HTTP response, including an error
                // status, still reaches the JSON parsing.
                if (response.ResponseStatus != ResponseStatus.Completed) // Lizenzserver nicht erreichbar
                    return "";
                // Only the nummer property of the JSON body is read.
                var c = JsonConvert.DeserializeAnonymousType(response.Content, new { nummer = "" });
                string neueLizenzNummer = c.nummer;
                return neueLizenzNummer;
            }
            catch (WebException) // Lizenzserver nicht gefunden
            {
                // Only WebException is caught; other exceptions, such as a JSON error, propagate
                // to the caller.
                return "";
            }
        }


        /// <summary>
        /// Lizenz in die Datenbank schreiben
        /// </summary>
        public static void SchreibeLizenz(LizenzDaten lic)
        {
            // Encoded before the transaction opens, so encryption work does not happen while the
            // transaction is held.
            string licCode = CodiereLizenzDaten(lic);
            // Read once; on first use this may create and store the installation id.
            string installationskennung = Installationskennung;

            using (NpgsqlConnection conn = new NpgsqlConnection(DB.ConnectionString))
            {
                conn.Open();
                // The delete and the optional insert share one transaction and commit together,
                // which makes this a replace keyed on nummer, or a plain removal.
                using (NpgsqlTransaction transaction = conn.BeginTransaction())
                {
                    using (NpgsqlCommand cmd = new NpgsqlCommand("", conn, transaction))
                    {
                        cmd.CommandText = "delete from y42.lizenzen where nummer = @nummer";
                        cmd.Parameters.AddWithValue("@nummer", lic.Nummer);
                        cmd.ExecuteNonQuery();
                        // Only a license bound to this installation and not expired is written
                        // back; any other license stays deleted.
                        if (lic.Installationskennung == installationskennung && !lic.LizenzAbgelaufen)
                        {
                            // The same command is reused, so the @nummer parameter from the delete
                            // is still set for this insert.
                            cmd.CommandText = "insert into y42.lizenzen (programm, nummer, anz_benutzer, aktiviert_am, gueltig_bis, lizenz_text, daten, lic) values (@programm, @nummer, @anz_benutzer, @aktiviert_am, @gueltig_bis, @lizenz_text, @daten, @lic)";
                            cmd.Parameters.AddWithValue("@programm", lic.Programm);
                            cmd.Parameters.AddWithValue("@anz_benutzer", lic.Anz_benutzer);
                            cmd.Parameters.AddWithValue("@aktiviert_am", lic.Aktiviert_am);
                            // Null end date, text and data are passed as DBNull so the columns
                            // receive SQL NULL.
                            if (lic.Gueltig_bis == null)
                                cmd.Parameters.AddWithValue("@gueltig_bis", DBNull.Value);
                            else
                                cmd.Parameters.AddWithValue("@gueltig_bis", lic.Gueltig_bis);
                            if (lic.Text == null)
                                cmd.Parameters.AddWithValue("@lizenz_text", DBNull.Value);
                            else
                                cmd.Parameters.AddWithValue("@lizenz_text", lic.Text);
                            if (lic.Daten == null)
                                cmd.Parameters.AddWithValue("@daten", DBNull.Value);
                            else
                                cmd.Parameters.AddWithValue("@daten", lic.Daten);
                            // Storing the full encrypted record lets
                            // AktualisiereLizenzDatenVomServer rebuild the license when the server
                            // cannot be reached.
                            cmd.Parameters.AddWithValue("@lic", licCode);
                            cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            string txt = "";
                            // A foreign installation id takes precedence over expiry when choosing
                            // the message text.
                            if (lic.Installationskennung != installationskennung)
                                txt = "Die Lizenz:\n\n" + lic.Nummer + "\n\ndes zaltetix-Moduls: " + lic.Programm + "\n\nwurde in einem anderen zaltetix-System aktiviert. Sie wird deshalb aus diesem System entfernt.";
                            else
                                txt = "Die Lizenz:\n\n" + lic.Nummer + "\n\ndes zaltetix-Moduls: " + lic.Programm + "\n\nist abgelaufen. Sie wird deshalb aus diesem System entfernt.";

                            // The notice is sent while the transaction is still open, before
                            // Commit.
                            Nachricht.SendeNachrichtAnGruppe(null, "zaltetix-System", "ad", "Lizenz vom System entfernt", txt, false);
                        }
                        // Commits on both paths, so a removal takes effect even when nothing is
                        // inserted.
                        transaction.Commit();
                    }
                }
            }
        }
    }
}
