/*
 * Periodically imports brands, suppliers and articles from CSV files into the std tables of a
 * PostgreSQL database. A five-second dispatcher timer starts a background worker. Under a shared
 * lock and a minimum interval, the worker opens one connection, runs the three imports in a fixed
 * order, checks the article data and sends any collected log text. Each import runs only when its
 * file is newer than the last completely read one. Rows pass through a user CSV script and a user
 * database script and are stamped with the file's modification time. After a file has been read to
 * the end, rows of this module carrying a different stamp are deleted.
 */
using CsvHelper;
using CSScriptLibrary;
using Npgsql;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using CSVConnector.CCSettings;
using brideTor;
using brideTor.Models.Std;
using Dapper;
using Script = CSVConnector.CCTools.Script;
using Semaphore = CSVConnector.CCTools.Semaphore;

namespace CSVConnector.Worker
{
	/// <summary>
	/// Importiert Marken, Lieferanten und Artikel aus den in den Einstellungen hinterlegten CSV-Dateien
	/// </summary>
	public class ImportArtikelMarkenLieferanten
	{
		/// <summary>
		/// The only trigger for the worker; it ticks on the dispatcher of the thread that created
		/// this instance.
		/// </summary>
		private readonly DispatcherTimer timerWorker        = new DispatcherTimer();
		/// <summary>
		/// Collects error text for one worker run. It is handed to the scripts and read back after
		/// each call, so scripts can append to it. SendeLogWennNotwendig sends it and empties it.
		/// </summary>
		private          string          LogMsg             = "";
		/// <summary>
		/// Creation time of this instance; UeberwacheDaten stays silent until
		/// Monitoring.StartNachMinuten have passed after it.
		/// </summary>
		private readonly DateTime        startZeit          = DateTime.UtcNow;

		private BackgroundWorker Worker { get; set;} = new BackgroundWorker();

		/// <summary>
		/// One connection shared by every helper below. It is opened at the start of each worker
		/// run and closed in its finally block, so the helpers may only run inside that window.
		/// </summary>
		private readonly NpgsqlConnection connectionMain = new NpgsqlConnection( brideTor.DB.ConnectionString);

		#region Konstruktor
		/// <summary>
		/// einfacher Konstruktur
		/// </summary>
		public ImportArtikelMarkenLieferanten()
		{
			// Eventuell sind die Statistiken nicht vorhanden - aus diesem Grunde
			// erzeugen wir sie hier explizit
			Option.SchreibeOption( Allgemein.ModulKennungOptionen + ".MarkenImport.Komplett", "start", "0");
			// "start" is reset to 0 on every construction, while "gesamt" keeps growing;
			// ErhoeheStatistik increments both after each complete import.
			Option.SchreibeOption( Allgemein.ModulKennungOptionen + ".LieferantenImport.Komplett", "start", "0");
			Option.SchreibeOption( Allgemein.ModulKennungOptionen + ".ArtikelImport.Komplett", "start", "0");

			// Wir überlassen die Arbeit dem Timer
			timerWorker.Tick += DispatcherTimer_Tick;
			timerWorker.Interval = new TimeSpan( 0, 0, 5);
			timerWorker.Start();

			// DoWork runs on a thread-pool thread, so the import itself does not block the
			// dispatcher thread that drives the timer.
			Worker.DoWork += Worker_DoWork;
		}
		#endregion Konstruktor

		#region DispatcherTimer_Tick
		void DispatcherTimer_Tick( object sender, EventArgs e)
		{
			// RunWorkerAsync throws while the worker is still busy, so ticks during a running
			// import are simply skipped.
			if( Worker.IsBusy == false)
			{
				Worker.RunWorkerAsync();
			}
		}
		#endregion DispatcherTimer_Tick

		#region Worker_DoWork
		internal void Worker_DoWork( object sender, DoWorkEventArgs e)
		{
			// TryEnter does not wait: if another holder of Semaphore.WorkerImport is active, this
			// run ends at once without importing anything.
			if( Monitor.TryEnter( Semaphore.WorkerImport))
			{
				try
				{
					// Any error while reading or parsing the stored timestamp lands in the empty
					// catch below, and the import then goes ahead anyway.
					try
					{
						/*
						 * checken, ob der letzte Import länger als
						 * TimerImportCsv Sekunden zurückliegt.
						 * Falls nein, dann sofort wieder zurück
						 */
						DateTime letzterImport = DateTime.Parse( Option.LeseOption( Allgemein.ModulKennungOptionen + ".ImportCSV.LetzterImport", "31-12-1970 00:00:00"));

						// Example: with TimerImportCsv 300 and a last import at 10:00:00 UTC, a
						// run at 10:04:00 returns here, while one at 10:05:01 continues.
						if( letzterImport.AddSeconds( Allgemein.TimerImportCsv) > DateTime.UtcNow)
						{
							// This return passes through the outer finally, so the lock is
							// released; the connection has not been opened yet.
							return;
						}

						// The timestamp is written before importing, so the interval counts from
						// the start of a run, and a run that later fails is not repeated earlier.
						Option.SchreibeOption( Allgemein.ModulKennungOptionen + ".ImportCSV.LetzterImport", DateTime.UtcNow.ToString());
					}
					catch
					{
					}

					try
					{
						// From here on the connection is open; the finally below closes it even if
						// an import throws.
						connectionMain.Open();

						LogMsg = "";

						// Marken vor Lieferanten vor Artikeln, damit die Verweise auf die Kennungen gefunden werden
						ImportiereMarken();
						ImportiereLieferanten();
						ImportiereArtikel();

						// Runs on every run that got past the interval check, even when none of
						// the three files was imported.
						UeberwacheDaten();
					}
					finally
					{
						// The collected log is sent before closing, also when an exception left
						// the imports early.
						SendeLogWennNotwendig();

						connectionMain.Close();
					}
				}
				finally
				{
					// Releases the lock taken by TryEnter; it is reached on every path once the
					// lock was acquired.
					Monitor.Exit( Semaphore.WorkerImport);
				}
			}
		}
		#endregion Worker_DoWork

		#region ImportiereMarken
		/// <summary>
		/// Imports brands: each usable row goes through the CSV script, is copied onto the stored
		/// or a new Marke, goes through the database script, and is then updated or inserted.
		/// </summary>
		private void ImportiereMarken()
		{
			string datei = ImportMarken.ImportDatei;

			// Nothing is read unless the file exists, is not locked, is newer than the last
			// complete import and meets the minimum size.
			if( IstDateiImportierbar( "MarkenImport", datei, ImportMarken.MinGroesseDatei, ImportMarken.DateiStandLetzterImport) == false)
			{
				return;
			}

			// Each user script is wrapped in a fixed header and footer. If either fails to
			// compile, this import is skipped and DateiStandLetzterImport stays unchanged, so the
			// next run tries again.
			dynamic scriptCSV = LadeScript( "MarkenImport", "CSV-Marken", Script.HEADER_MARKEN_CSV + ImportMarken.ScriptCSV + Script.FOOTER_MARKEN_CSV);
			dynamic scriptY42 = LadeScript( "MarkenImport", "zaltetix-Marken", Script.HEADER_MARKEN_Y42 + ImportMarken.ScriptY42 + Script.FOOTER_MARKEN_Y42);

			if( scriptCSV == null || scriptY42 == null)
			{
				return;
			}

			// Taken once before reading. Every row written in this run gets this stamp, and
			// DelDaten later removes all rows without it.
			DateTime standImportDaten = DateiStand( datei);

			// Keys are property names of the CSV model, filled by reflection in FuelleCsv; values
			// are the column headers chosen in the settings.
			Dictionary<string, string> zuordnung = new Dictionary<string, string>
			{
				{ "ImportKennung", ImportMarken.FeldImportKennung },
				{ "Name", ImportMarken.FeldName },
				{ "FreiFeld1", ImportMarken.FeldFreifeld1 },
				{ "FreiFeld2", ImportMarken.FeldFreifeld2 },
				{ "FreiFeld3", ImportMarken.FeldFreifeld3 },
				{ "FreiFeld4", ImportMarken.FeldFreifeld4 },
				{ "FreiFeld5", ImportMarken.FeldFreifeld5 },
				{ "FreiFeld6", ImportMarken.FeldFreifeld6 },
				{ "FreiFeld7", ImportMarken.FeldFreifeld7 },
				{ "FreiFeld8", ImportMarken.FeldFreifeld8 },
				{ "FreiFeld9", ImportMarken.FeldFreifeld9 },
				{ "FreiFeld10", ImportMarken.FeldFreifeld10 },
			};

			// Passed to the scripts as a running number. It grows only for rows that are written,
			// so skipped rows do not advance it.
			int zaehler = 1;

			bool komplett = LeseDatei( datei, ImportMarken.Trenner, csv =>
			{
				Models.CSV.Marke csvMarke = FuelleCsv<Models.CSV.Marke>( csv, zuordnung);

				// Fetched twice so that dbMarkeAlt stays as stored for the scripts to compare
				// against, while dbMarke receives the changes.
				Marke dbMarkeAlt = HoleDatensatz<Marke>( csvMarke.ImportKennung) ?? new Marke();
				Marke dbMarke = HoleDatensatz<Marke>( csvMarke.ImportKennung) ?? new Marke();

				try
				{
					scriptCSV.LogMsg = LogMsg;
					// If this script throws, the error is logged and processing continues with
					// csvMarke as read from the file.
					csvMarke = scriptCSV.BearbeiteMarke( zaehler, csvMarke, dbMarkeAlt);
					LogMsg = scriptCSV.LogMsg;
				}
				catch( Exception ex)
				{
					Log( "Das CSV-Marken Skript hat einen Laufzeitfehler verursacht.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen des CSVConnectors und bearbeiten Sie es dort.");
				}

				// ohne Import-Kennung kann der Datensatz nicht zugeordnet werden
				if( csvMarke == null || string.IsNullOrWhiteSpace( csvMarke.ImportKennung))
				{
					return;
				}

				dbMarke.ImportId = csvMarke.ImportKennung;
				dbMarke.Name = csvMarke.Name;

				// Kept so that the database script cannot redirect the write to a different row;
				// the Id is restored after the call.
				long idBackup = dbMarke.Id;

				try
				{
					scriptY42.LogMsg = LogMsg;
					dbMarke = scriptY42.BearbeiteMarke( zaehler, dbMarke, dbMarkeAlt);
					LogMsg = scriptY42.LogMsg;
				}
				catch( Exception ex)
				{
					Log( "Das zaltetix-Marken Skript hat einen Laufzeitfehler verursacht.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen des CSVConnectors und bearbeiten Sie es dort.");
					// A failing database script skips only this row; reading continues with the
					// next one.
					return;
				}

				if( dbMarke == null)
				{
					return;
				}

				// die ID muss der der Marke entsprechen
				dbMarke.Id = idBackup;
				// The module stamp is what HoleDatensatz and DelDaten match on, so this row is
				// found again by the next import.
				dbMarke.ImportKennung = Allgemein.ModulKennungOptionen;
				dbMarke.ImportStand = standImportDaten;

				// A Marke created by new has Id 0 and is inserted; a loaded one has a positive Id
				// and is updated.
				if( dbMarke.Id > 0)
				{
					connectionMain.Update( dbMarke);
				}
				else
				{
					// Insert returns the generated key as a nullable value, which is stored back
					// so the object refers to the new row.
					dbMarke.Id = connectionMain.Insert( dbMarke).Value;
				}

				zaehler++;
			});

			// Only a file that was read to the end may delete rows missing from it. An aborted or
			// failed read keeps the old data and leaves the file pending for the next run.
			if( komplett)
			{
				// Alle Daten aussortieren, die nicht importiert wurden
				DelDaten( "marken", standImportDaten);

				// Saving the stamp keeps this file from being imported again until its
				// modification time changes.
				ImportMarken.DateiStandLetzterImport = standImportDaten;
				ErhoeheStatistik( "MarkenImport");
			}
		}
		#endregion ImportiereMarken

		#region ImportiereLieferanten
		/// <summary>
		/// Same flow as the brand import, with suppliers also linked to a main brand. It runs after
		/// the brand import so that the brand looked up below already exists.
		/// </summary>
		private void ImportiereLieferanten()
		{
			string datei = ImportLieferanten.ImportDatei;

			if( IstDateiImportierbar( "LieferantenImport", datei, ImportLieferanten.MinGroesseDatei, ImportLieferanten.DateiStandLetzterImport) == false)
			{
				return;
			}

			dynamic scriptCSV = LadeScript( "LieferantenImport", "CSV-Lieferanten", Script.HEADER_LIEFERANTEN_CSV + ImportLieferanten.ScriptCSV + Script.FOOTER_LIEFERANTEN_CSV);
			dynamic scriptY42 = LadeScript( "LieferantenImport", "zaltetix-Lieferanten", Script.HEADER_LIEFERANTEN_Y42 + ImportLieferanten.ScriptY42 + Script.FOOTER_LIEFERANTEN_Y42);

			if( scriptCSV == null || scriptY42 == null)
			{
				return;
			}

			DateTime standImportDaten = DateiStand( datei);

			Dictionary<string, string> zuordnung = new Dictionary<string, string>
			{
				{ "ImportKennung", ImportLieferanten.FeldImportKennung },
				{ "Name", ImportLieferanten.FeldName },
				{ "KennungMarke", ImportLieferanten.FeldKennungMarke },
				{ "FreiFeld1", ImportLieferanten.FeldFreifeld1 },
				{ "FreiFeld2", ImportLieferanten.FeldFreifeld2 },
				{ "FreiFeld3", ImportLieferanten.FeldFreifeld3 },
				{ "FreiFeld4", ImportLieferanten.FeldFreifeld4 },
				{ "FreiFeld5", ImportLieferanten.FeldFreifeld5 },
				{ "FreiFeld6", ImportLieferanten.FeldFreifeld6 },
				{ "FreiFeld7", ImportLieferanten.FeldFreifeld7 },
				{ "FreiFeld8", ImportLieferanten.FeldFreifeld8 },
				{ "FreiFeld9", ImportLieferanten.FeldFreifeld9 },
				{ "FreiFeld10", ImportLieferanten.FeldFreifeld10 },
			};

			int zaehler = 1;

			bool komplett = LeseDatei( datei, ImportLieferanten.Trenner, csv =>
			{
				Models.CSV.Lieferant csvLieferant = FuelleCsv<Models.CSV.Lieferant>( csv, zuordnung);

				Lieferant dbLieferantAlt = HoleDatensatz<Lieferant>( csvLieferant.ImportKennung) ?? new Lieferant();
				Lieferant dbLieferant = HoleDatensatz<Lieferant>( csvLieferant.ImportKennung) ?? new Lieferant();

				try
				{
					scriptCSV.LogMsg = LogMsg;
					csvLieferant = scriptCSV.BearbeiteLieferant( zaehler, csvLieferant, dbLieferantAlt);
					LogMsg = scriptCSV.LogMsg;
				}
				catch( Exception ex)
				{
					Log( "Das CSV-Lieferanten Skript hat einen Laufzeitfehler verursacht.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen des CSVConnectors und bearbeiten Sie es dort.");
				}

				if( csvLieferant == null || string.IsNullOrWhiteSpace( csvLieferant.ImportKennung))
				{
					return;
				}

				dbLieferant.ImportId = csvLieferant.ImportKennung;
				// The supplier's Kennung is taken directly from its import id.
				dbLieferant.Kennung = csvLieferant.ImportKennung;
				dbLieferant.Name = csvLieferant.Name;
				// An empty or unknown brand id gives a null HauptmarkeId instead of an error.
				dbLieferant.HauptmarkeId = HoleDatensatz<Marke>( csvLieferant.KennungMarke)?.Id;

				long idBackup = dbLieferant.Id;

				try
				{
					scriptY42.LogMsg = LogMsg;
					dbLieferant = scriptY42.BearbeiteLieferant( zaehler, dbLieferant, dbLieferantAlt);
					LogMsg = scriptY42.LogMsg;
				}
				catch( Exception ex)
				{
					Log( "Das zaltetix-Lieferanten Skript hat einen Laufzeitfehler verursacht.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen des CSVConnectors und bearbeiten Sie es dort.");
					return;
				}

				if( dbLieferant == null)
				{
					return;
				}

				dbLieferant.Id = idBackup;
				dbLieferant.ImportKennung = Allgemein.ModulKennungOptionen;
				dbLieferant.ImportStand = standImportDaten;

				if( dbLieferant.Id > 0)
				{
					connectionMain.Update( dbLieferant);
				}
				else
				{
					dbLieferant.Id = connectionMain.Insert( dbLieferant).Value;
				}

				zaehler++;
			});

			if( komplett)
			{
				DelDaten( "lieferanten", standImportDaten);

				ImportLieferanten.DateiStandLetzterImport = standImportDaten;
				ErhoeheStatistik( "LieferantenImport");
			}
		}
		#endregion ImportiereLieferanten

		#region ImportiereArtikel
		/// <summary>
		/// Imports articles the same way and then links each stored article to its supplier, the
		/// CSV price list and the CSV stock. It relies on brands and suppliers having been imported
		/// first.
		/// </summary>
		private void ImportiereArtikel()
		{
			string datei = ImportArtikel.ImportDatei;

			if( IstDateiImportierbar( "ArtikelImport", datei, ImportArtikel.MinGroesseDatei, ImportArtikel.DateiStandLetzterImport) == false)
			{
				return;
			}

			dynamic scriptCSV = LadeScript( "ArtikelImport", "CSV-Artikel", Script.HEADER_ARTIKEL_CSV + ImportArtikel.ScriptCSV + Script.FOOTER_ARTIKEL_CSV);
			dynamic scriptY42 = LadeScript( "ArtikelImport", "zaltetix-Artikel", Script.HEADER_ARTIKEL_Y42 + ImportArtikel.ScriptY42 + Script.FOOTER_ARTIKEL_Y42);

			if( scriptCSV == null || scriptY42 == null)
			{
				return;
			}

			DateTime standImportDaten = DateiStand( datei);

			// Lager und Preisliste ermitteln, ggf. anlegen
			long lagerId = CsvLagerId();
			// The stock and the price list are looked up or created once per run, before any row,
			// and are shared by all rows.
			long preislisteId = CsvPreislisteId();

			Dictionary<string, string> zuordnung = new Dictionary<string, string>
			{
				{ "ImportKennung", ImportArtikel.FeldImportKennung },
				{ "Gtin", ImportArtikel.FeldGtin },
				{ "ArtikelNummer", ImportArtikel.FeldArtikelNummer },
				{ "Bezeichnung", ImportArtikel.FeldBezeichnung },
				{ "Zusatz", ImportArtikel.FeldZusatz },
				{ "LangText", ImportArtikel.FeldLangtext },
				{ "KennungMarke", ImportArtikel.FeldKennungMarke },
				{ "KennungHauptlieferant", ImportArtikel.FeldKennungHauptlieferant },
				{ "RabattSperre", ImportArtikel.FeldRabattSperre },
				{ "BonusFaehig", ImportArtikel.FeldBonusFaehig },
				{ "VerkaufsEinheit", ImportArtikel.FeldVerkaufsEinheit },
				{ "Gewicht", ImportArtikel.FeldGewicht },
				{ "Preis", ImportArtikel.FeldPreis },
				{ "OriginalPreis", ImportArtikel.FeldOriginalPreis },
				{ "MwStKennung", ImportArtikel.FeldMwSt },
				{ "GpMenge", ImportArtikel.FeldGpMenge },
				{ "GpBezug", ImportArtikel.FeldGpBezug },
				{ "GpEinheit", ImportArtikel.FeldGpEinheit },
				{ "VarianteVonId", ImportArtikel.FeldVariantVonId },
				{ "Varianten", ImportArtikel.FeldVarianten },
				{ "Info1", ImportArtikel.FeldInfo1 },
				{ "Info2", ImportArtikel.FeldInfo2 },
				{ "Info3", ImportArtikel.FeldInfo3 },
				{ "Info4", ImportArtikel.FeldInfo4 },
				{ "Info5", ImportArtikel.FeldInfo5 },
				{ "Info6", ImportArtikel.FeldInfo6 },
				{ "Info7", ImportArtikel.FeldInfo7 },
				{ "Info8", ImportArtikel.FeldInfo8 },
				{ "Info9", ImportArtikel.FeldInfo9 },
				{ "Info10", ImportArtikel.FeldInfo10 },
				{ "FreiFeld1", ImportArtikel.FeldFreifeld1 },
				{ "FreiFeld2", ImportArtikel.FeldFreifeld2 },
				{ "FreiFeld3", ImportArtikel.FeldFreifeld3 },
				{ "FreiFeld4", ImportArtikel.FeldFreifeld4 },
				{ "FreiFeld5", ImportArtikel.FeldFreifeld5 },
				{ "FreiFeld6", ImportArtikel.FeldFreifeld6 },
				{ "FreiFeld7", ImportArtikel.FeldFreifeld7 },
				{ "FreiFeld8", ImportArtikel.FeldFreifeld8 },
				{ "FreiFeld9", ImportArtikel.FeldFreifeld9 },
				{ "FreiFeld10", ImportArtikel.FeldFreifeld10 },
				{ "Bestand", ImportArtikel.FeldBestand },
				{ "MindestBestand", ImportArtikel.FeldMindestBestand },
				{ "Warengruppe", ImportArtikel.FeldWarengruppe },
			};

			int zaehler = 1;

			bool komplett = LeseDatei( datei, ImportArtikel.Trenner, csv =>
			{
				Models.CSV.Artikel csvArt = FuelleCsv<Models.CSV.Artikel>( csv, zuordnung);

				// Loaded twice so that the old state stays untouched for both scripts while dbArt
				// is changed.
				Artikel dbArticleOld = HoleDatensatz<Artikel>( csvArt.ImportKennung) ?? new Artikel();
				Artikel dbArt = HoleDatensatz<Artikel>( csvArt.ImportKennung) ?? new Artikel();
				// Referenzartikel: der Artikel, von dem dieser eine Variante ist
				Artikel refArtikel = HoleDatensatz<Artikel>( csvArt.VarianteVonId);

				// refArtikel is resolved before the CSV script runs, so a changed VarianteVonId
				// from the script does not change which article is used as reference.
				try
				{
					scriptCSV.LogMsg = LogMsg;
					csvArt = scriptCSV.BearbeiteArtikel( zaehler, csvArt, dbArticleOld, refArtikel);
					LogMsg = scriptCSV.LogMsg;
				}
				catch( Exception ex)
				{
					Log( "Das CSV-Artikel Skript hat einen Laufzeitfehler verursacht.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen des CSVConnectors und bearbeiten Sie es dort.");
				}

				if( csvArt == null || string.IsNullOrWhiteSpace( csvArt.ImportKennung))
				{
					return;
				}

				// Looked up after the CSV script, so the script can change which supplier is used.
				Lieferant dbLieferant = HoleDatensatz<Lieferant>( csvArt.KennungHauptlieferant);

				dbArt.ImportId = csvArt.ImportKennung;
				dbArt.HauptlieferantId = dbLieferant?.Id;
				// ohne eigene Marke gilt die Hauptmarke des Lieferanten
				dbArt.MarkeId = HoleDatensatz<Marke>( csvArt.KennungMarke)?.Id ?? dbLieferant?.HauptmarkeId;

				dbArt.Artikelnummer = csvArt.ArtikelNummer;
				// An invalid GTIN is stored as an empty string rather than rejected.
				dbArt.Gtin = Tools.IstGTINKorrekt( csvArt.Gtin) ? csvArt.Gtin : "";
				dbArt.Bezeichnung = csvArt.Bezeichnung;
				dbArt.Zusatz = csvArt.Zusatz;
				dbArt.Langtext = csvArt.LangText;

				// An empty Mindestbestand gives 0 and an empty Verkaufseinheit gives 1. Text that
				// cannot be parsed, such as "abc", gives 0 in both cases, because HandleNummer
				// returns 0 for it.
				dbArt.Mindestbestand = HandleNummer( csvArt.MindestBestand) ?? 0;
				dbArt.Verkaufseinheit = HandleNummer( csvArt.VerkaufsEinheit) ?? 1;
				dbArt.Gewicht = HandleNummer( csvArt.Gewicht);
				// The cast drops any fraction, so "1,9" becomes 1; an empty value gives 0.
				dbArt.SteuersatzKennung = (int) ( HandleNummer( csvArt.MwStKennung) ?? 0);

				dbArt.GrundpreisMenge = HandleNummer( csvArt.GpMenge);
				dbArt.GrundpreisBezugMenge = (int?) HandleNummer( csvArt.GpBezug);
				dbArt.GrundpreisBezugEinheit = csvArt.GpEinheit;

				dbArt.ArtikelgruppeKennung = csvArt.Warengruppe;
				// die Datei liefert eine Rabattsperre, daher umgekehrt
				dbArt.Rabattfaehig = HandleBool( csvArt.RabattSperre) == 1 ? 0 : 1;
				// "J" or "1", in any case and with surrounding spaces, counts as 1; anything else,
				// including empty, counts as 0.
				dbArt.Bonusfaehig = HandleBool( csvArt.BonusFaehig);

				// Stays null when the referenced article was not imported by this module (yet).
				dbArt.VarianteVonId = refArtikel?.Id;
				dbArt.Varianten = csvArt.Varianten;

				dbArt.Info_1 = csvArt.Info1;
				dbArt.Info_2 = csvArt.Info2;
				dbArt.Info_3 = csvArt.Info3;
				dbArt.Info_4 = csvArt.Info4;
				dbArt.Info_5 = csvArt.Info5;
				dbArt.Info_6 = csvArt.Info6;
				dbArt.Info_7 = csvArt.Info7;
				dbArt.Info_8 = csvArt.Info8;
				dbArt.Info_9 = csvArt.Info9;
				dbArt.Info_10 = csvArt.Info10;
				dbArt.Info_11 = csvArt.Info11;
				dbArt.Info_12 = csvArt.Info12;
				dbArt.Info_13 = csvArt.Info13;
				dbArt.Info_14 = csvArt.Info14;
				dbArt.Info_15 = csvArt.Info15;

				long idBackup = dbArt.Id;
				// Kept aside and restored after the database script, so the script cannot change
				// this value.
				string checkSystemdienst = dbArt.CheckSystemdienst;

				try
				{
					scriptY42.LogMsg = LogMsg;
					dbArt = scriptY42.BearbeiteArtikel( zaehler, dbArt, dbArticleOld, refArtikel);
					LogMsg = scriptY42.LogMsg;
				}
				catch( Exception ex)
				{
					Log( "Das zaltetix-Artikel Skript hat einen Laufzeitfehler verursacht.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen des CSVConnectors und bearbeiten Sie es dort.");
					return;
				}

				if( dbArt == null)
				{
					return;
				}

				// die ID muss der des Artikels entsprechen
				dbArt.Id = idBackup;
				dbArt.ImportKennung = Allgemein.ModulKennungOptionen;
				dbArt.ImportStand = standImportDaten;
				dbArt.CheckSystemdienst = checkSystemdienst;

				// The article must be written first, because the links below use its Id.
				if( dbArt.Id > 0)
				{
					connectionMain.Update( dbArt);
				}
				else
				{
					dbArt.Id = connectionMain.Insert( dbArt).Value;
				}

				// Verknüpfungen vornehmen
				if( dbLieferant != null)
				{
					// Without a known supplier no supplier link is written, and a complete import
					// removes any earlier one.
					VerknuepfeArtikelMitLieferant( csvArt, dbArt, dbLieferant, standImportDaten);
				}
				VerknuepfeArtikelMitPreisListe( csvArt, dbArt, preislisteId, standImportDaten);
				VerknuepfeArtikelMitLager( csvArt, dbArt, lagerId, standImportDaten);

				zaehler++;
			});

			if( komplett)
			{
				// Removes articles and links of this module that were not stamped in this run; the
				// links are cleaned up separately in their own tables.
				DelDaten( "artikel", standImportDaten);
				DelDaten( "artikel_lieferanten_r", standImportDaten);
				DelDaten( "artikel_lager_r", standImportDaten);
				DelDaten( "artikel_preislisten_r", standImportDaten);

				ImportArtikel.DateiStandLetzterImport = standImportDaten;
				ErhoeheStatistik( "ArtikelImport");
			}
		}
		#endregion ImportiereArtikel

		#region IstDateiImportierbar
		/// <summary>
		/// Prüft, ob die Datei vorhanden, frei, neuer als beim letzten Import und groß genug ist
		/// </summary>
		private bool IstDateiImportierbar( string import, string datei, int minGroesse, DateTime standLetzterImport)
		{
			// A file with the same stamp as the last complete import counts as already imported;
			// locked files are retried on a later run.
			if( File.Exists( datei) == false || Tools.IsFileLocked( datei) || DateiStand( datei) <= standLetzterImport)
			{
				return false;
			}

			// Mindestgröße in KB
			if( new FileInfo( datei).Length / 1024 < minGroesse)
			{
				// SendeNachrichtEinmal limits this message to once per reason within its hold
				// time.
				SendeNachrichtEinmal( import, "datei_zu_klein", "Die Datei \n\n" + datei + "\n\nist kleiner als die erlaubten\n\n" + minGroesse + " KB\n\nAus diesem Grunde wird sie sicherheitshalber nicht importiert.\n\nUm sie dennoch zu importieren, können Sie den Wert der Dateigröße innerhalb der Einstellungen verändern.");
				return false;
			}

			return true;
		}
		#endregion IstDateiImportierbar

		#region DateiStand
		/// <summary>
		/// Änderungszeit der Datei (UTC) auf ganze Sekunden, so wie sie in den Einstellungen gespeichert wird
		/// </summary>
		private DateTime DateiStand( string datei)
		{
			DateTime stand = File.GetLastWriteTimeUtc( datei);
			// Drops the sub-second part: a modification time of 12:00:05.730 becomes 12:00:05.000
			// by subtracting Ticks % 10,000,000.
			return stand.AddTicks( -( stand.Ticks % TimeSpan.TicksPerSecond));
		}
		#endregion DateiStand

		#region LadeScript
		/// <summary>
		/// Übersetzt ein Skript; null, wenn es fehlerhaft ist
		/// </summary>
		private dynamic LadeScript( string import, string name, string code)
		{
			// Wir nutzen CodeDom, da der Roslyn-Compiler durch die vielen DLL-Dependencies nicht funktioniert
			CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;

			try
			{
				// Compiles header, user code and footer into an object that the callers use
				// through dynamic calls such as BearbeiteMarke.
				return CSScript.Evaluator.LoadCode( code);
			}
			catch( csscript.CompilerException)
			{
				// Only compiler errors are caught here; the caller treats null as "skip this
				// import".
				SendeNachrichtEinmal( import, name + "_script_fehlerhaft", "Das " + name + " Skript ist fehlerhaft.\n\nBitte gehen Sie in die Einstellungen des CSVConnectors und bearbeiten Sie es dort.\n\n");
				return null;
			}
		}
		#endregion LadeScript

		#region LeseDatei
		/// <summary>
		/// Liest die CSV-Datei zeilenweise; true, wenn sie vollständig gelesen wurde
		/// </summary>
		private bool LeseDatei( string datei, string trenner, Action<CsvReader> bearbeiteZeile)
		{
			try
			{
				// Encoding 1252 wie beim Einlesen der Kopfzeile in den Einstellungen
				using( StreamReader rd = new StreamReader( datei, Encoding.GetEncoding( 1252)))
				{
				using( CsvReader csv = new CsvReader( rd, CultureInfo.InvariantCulture))
				{
					// Columns are separated by the separator set for this import.
					csv.Configuration.Delimiter = trenner;
					// With this setting, rows with fewer columns than the header do not throw;
					// their missing fields come back as null.
					csv.Configuration.MissingFieldFound = null;    // Fehlende Felder ignorieren
					// The first line must be the header, because FuelleCsv reads the fields by
					// column name.
					csv.Read();
					csv.ReadHeader();

					while( csv.Read())
					{
						// On shutdown the timer is stopped and false is returned, so the caller
						// saves no stamp and deletes nothing.
						if( Zaltetix.TesteSystemAufShutdown())
						{
							timerWorker.Stop();
							return false;
						}

						// CPU-Überwachung
						Zaltetix.BeachteCPULeistung( 1);

						// An exception thrown by the row handler is caught below and ends the
						// whole file as incomplete.
						bearbeiteZeile( csv);
					}
				}
				}

				return true;
			}
			catch( Exception ex)
			{
				// Any read or row error is logged, and the false result prevents deletions based
				// on a partly read file.
				Log( "Beim Versuch, die CSV-Datei " + datei + " zu lesen ist folgender Fehler aufgetreten:\n\n" + ex.Message);
				return false;
			}
		}
		#endregion LeseDatei

		#region FuelleCsv
		/// <summary>
		/// Füllt das CSV-Objekt aus den zugeordneten Spalten; nicht zugeordnete Felder bleiben leer
		/// </summary>
		private T FuelleCsv<T>( CsvReader csv, Dictionary<string, string> zuordnung) where T : new()
		{
			T r = new T();

			foreach( KeyValuePair<string, string> feld in zuordnung)
			{
				// An unmapped field becomes "", and a null from GetField also becomes "", so every
				// mapped property receives a trimmed string.
				string wert = string.IsNullOrWhiteSpace( feld.Value) ? "" : ( csv.GetField( feld.Value) ?? "").Trim();
				// Each key must name a writable string property of T; otherwise this line throws
				// and the file counts as incomplete.
				typeof( T).GetProperty( feld.Key).SetValue( r, wert);
			}

			return r;
		}
		#endregion FuelleCsv

		#region HoleDatensatz
		/// <summary>
		/// Der vom CSVConnector importierte Datensatz mit der Import-Kennung
		/// </summary>
		private T HoleDatensatz<T>( string importId)
		{
			// An empty id never matches, so callers get null and create a new record instead.
			if( string.IsNullOrWhiteSpace( importId))
			{
				return default( T);
			}

			// Matches only rows that carry this module's stamp, so records from other sources with
			// the same import id are never picked up.
			return connectionMain.GetList<T>( new { import_kennung = Allgemein.ModulKennungOptionen, import_id = importId}).FirstOrDefault();
		}
		#endregion HoleDatensatz

		#region CsvLagerId
		private long CsvLagerId()
		{
			// The fixed import id "master" identifies the single stock record used for the CSV
			// import.
			Lager dbLager = connectionMain.GetList<Lager>( new { import_kennung = Allgemein.ModulKennungOptionen, import_id = "master"}).FirstOrDefault();

			if( dbLager == null)
			{
				dbLager = new Lager
				{
					ImportKennung = Allgemein.ModulKennungOptionen,
					ImportId = "master",
					Name = "CSV-Import",
					Bemerkung = "Dieses Lager wurde von zaltetix für CSV-Dateien angelegt. Der Bestand aus der Artikel-Importdatei wird mit diesem Lager synchronisiert. Sie dürfen dieses Lager frei bearbeiten (umbenennen und diese Bemerkung ändern). Sollten Sie es löschen, wird es automatisch wieder neu angelegt."
				};
				// If the stock record was deleted, it is recreated here on the next article
				// import.
				dbLager.Id = connectionMain.Insert( dbLager).Value;
			}
			else if( dbLager.HatAutomatik == 1)
			{
				// der Bestand kommt aus der Datei, nicht aus einer Automatik
				dbLager.HatAutomatik = 0;
				// Automatic handling is switched off so that the stock comes only from the file.
				connectionMain.Update( dbLager);
			}

			return dbLager.Id;
		}
		#endregion CsvLagerId

		#region CsvPreislisteId
		private long CsvPreislisteId()
		{
			// Same lookup as for the stock; a deleted price list is recreated with a new Id.
			Preisliste dbPreisliste = connectionMain.GetList<Preisliste>( new { import_kennung = Allgemein.ModulKennungOptionen, import_id = "master"}).FirstOrDefault();

			if( dbPreisliste == null)
			{
				dbPreisliste = new Preisliste
				{
					ImportKennung = Allgemein.ModulKennungOptionen,
					ImportId = "master",
					Name = "CSV-Import",
					Bemerkung = "Diese Preisliste wurde von zaltetix für CSV-Dateien angelegt. Der Preis aus der Artikel-Importdatei wird mit dieser Preisliste synchronisiert. Sie dürfen diese Preisliste frei bearbeiten (umbenennen und diese Bemerkung ändern). Sollten Sie sie löschen, wird sie automatisch wieder neu angelegt."
				};
				dbPreisliste.Id = connectionMain.Insert( dbPreisliste).Value;
			}

			return dbPreisliste.Id;
		}
		#endregion CsvPreislisteId

		#region VerknuepfeArtikelMitLieferant
		private void VerknuepfeArtikelMitLieferant( Models.CSV.Artikel csvArt, Artikel dbArt, Lieferant dbLief, DateTime datenStand)
		{
			// The link is identified by article and supplier. A new object has Id 0 and is
			// inserted below.
			ArtikelLieferantR r = connectionMain.GetList<ArtikelLieferantR>( new { id_artikel = dbArt.Id, id_lieferant = dbLief.Id}).FirstOrDefault() ?? new ArtikelLieferantR { IdArtikel = dbArt.Id, IdLieferant = dbLief.Id };

			// Verknüpfungen, die nicht von uns stammen, bleiben unangetastet
			if( r.Id > 0 && r.ImportKennung != Allgemein.ModulKennungOptionen)
			{
				return;
			}

			r.ImportKennung = Allgemein.ModulKennungOptionen;
			// Example: article 42 and supplier 7 give the import id "42~7".
			r.ImportId = dbArt.Id + "~" + dbLief.Id;
			r.ImportStand = datenStand;
			// The article number from the file is stored as the supplier's article number.
			r.ArtikelNummerLieferant = csvArt.ArtikelNummer;

			if( r.Id == 0)
			{
				r.Id = connectionMain.Insert( r).Value;
			}
			else
			{
				connectionMain.Update( r);
			}
		}
		#endregion VerknuepfeArtikelMitLieferant

		#region VerknuepfeArtikelMitPreisListe
		private void VerknuepfeArtikelMitPreisListe( Models.CSV.Artikel csvArt, Artikel dbArt, long idPreisliste, DateTime datenStand)
		{
			// Parsed in German format: "1.234,56" gives 1234.56.
			decimal? preis = HandleNummer( csvArt.Preis);

			// ohne Preis keine Verknüpfung; ein kompletter Import löscht die alte
			if( preis == null)
			{
				return;
			}

			// Only the price entry for quantity 1 is maintained.
			ArtikelPreislisteR r = connectionMain.GetList<ArtikelPreislisteR>( new { id_artikel = dbArt.Id, id_preisliste = idPreisliste, anzahl = 1}).FirstOrDefault() ?? new ArtikelPreislisteR { IdArtikel = dbArt.Id, IdPreisliste = idPreisliste, Anzahl = 1 };

			r.ImportKennung = Allgemein.ModulKennungOptionen;
			r.ImportId = dbArt.Id + "~" + idPreisliste;
			r.ImportStand = datenStand;
			r.Preis = preis;

			// Der Originalpreis gilt nur als Referenz, wenn der Preis darunter liegt
			decimal? originalPreis = HandleNummer( csvArt.OriginalPreis);
			// A lifted comparison with null is false. So price 9,99 with original 12,50 stores
			// 12,50, while an empty original or one not above the price stores null.
			r.ReferenzPreis = preis < originalPreis ? originalPreis : null;

			if( r.Id == 0)
			{
				r.Id = connectionMain.Insert( r).Value;
			}
			else
			{
				connectionMain.Update( r);
			}
		}
		#endregion VerknuepfeArtikelMitPreisListe

		#region VerknuepfeArtikelMitLager
		private void VerknuepfeArtikelMitLager( Models.CSV.Artikel csvArt, Artikel dbArt, long idLager, DateTime datenStand)
		{
			decimal? bestand = HandleNummer( csvArt.Bestand);

			// ohne Bestand keine Verknüpfung; ein kompletter Import löscht die alte
			if( bestand == null)
			{
				return;
			}

			// Identified by article and the CSV stock record; one entry per article.
			ArtikelLagerR r = connectionMain.GetList<ArtikelLagerR>( new { id_artikel = dbArt.Id, id_lager = idLager}).FirstOrDefault() ?? new ArtikelLagerR { IdArtikel = dbArt.Id, IdLager = idLager };

			r.ImportKennung = Allgemein.ModulKennungOptionen;
			r.ImportId = dbArt.Id + "~" + idLager;
			r.ImportStand = datenStand;
			r.Bestand = bestand.Value;

			if( r.Id == 0)
			{
				r.Id = connectionMain.Insert( r).Value;
			}
			else
			{
				connectionMain.Update( r);
			}
		}
		#endregion VerknuepfeArtikelMitLager

		#region DelDaten
		private void DelDaten( string tabelle, DateTime standImportDaten)
		{
			// Deletes every row of this module whose stamp differs from this file's stamp, that is
			// every row that was not written or refreshed in this run.
			using( NpgsqlCommand cmd = new NpgsqlCommand( "delete from std." + tabelle + " where import_kennung = @ik and import_stand != @is", connectionMain))
			{
				cmd.Parameters.AddWithValue( "@is", standImportDaten);
				cmd.Parameters.AddWithValue( "@ik", Allgemein.ModulKennungOptionen);
				cmd.ExecuteNonQuery();
			}
		}
		#endregion DelDaten

		#region ErhoeheStatistik
		private void ErhoeheStatistik( string import)
		{
			// Three values under one key: the total count, the count since construction and the
			// time of the last complete import in UTC.
			string key = Allgemein.ModulKennungOptionen + "." + import + ".Komplett";

			Option.SchreibeOption( key, "gesamt", ( Convert.ToInt32( Option.LeseOption( key, "gesamt", "0")) + 1).ToString());
			Option.SchreibeOption( key, "start", ( Convert.ToInt32( Option.LeseOption( key, "start", "0")) + 1).ToString());
			Option.SchreibeOption( key, "zeit", DateTime.UtcNow.ToString( "dd.MM.yyyy HH:mm:ss"));
		}
		#endregion ErhoeheStatistik

		#region UeberwacheDaten
		/// <summary>
		/// Meldet zu alte Daten oder zu wenige Artikel, sobald die Überwachung nach dem Start beginnt
		/// </summary>
		private void UeberwacheDaten()
		{
			// Suppresses monitoring messages during the first Monitoring.StartNachMinuten after
			// construction.
			if( startZeit.AddMinutes( Monitoring.StartNachMinuten) > DateTime.UtcNow)
			{
				return;
			}

			long anzahl;
			object stand;

			using( NpgsqlCommand cmd = new NpgsqlCommand( "select count(*) from std.artikel where import_kennung = @ik", connectionMain))
			{
				cmd.Parameters.AddWithValue( "@ik", Allgemein.ModulKennungOptionen);
				anzahl = Convert.ToInt64( cmd.ExecuteScalar());
				cmd.CommandText = "select max(import_stand) from std.artikel where import_kennung = @ik";
				// The maximum stamp is the newest file modification time, not the time of the
				// import, so the age below measures the age of the data.
				stand = cmd.ExecuteScalar();
			}

			// Example: with MinArtikel 1000 and 950 imported articles, the message is sent, at
			// most once per hold time.
			if( anzahl < Monitoring.MinArtikel)
			{
				SendeNachrichtEinmal( "Monitoring", "min_artikel", "Es sind nur " + anzahl + " Artikel importiert, erwartet werden mindestens " + Monitoring.MinArtikel + ".");
			}

			// DBNull means no article of this module exists yet, which also counts as outdated.
			// Example: DatenAlterMinuten 120 with a newest stamp of 08:00 UTC reports from 10:00
			// on.
			if( stand == DBNull.Value || ( (DateTime) stand).AddMinutes( Monitoring.DatenAlterMinuten) < DateTime.UtcNow)
			{
				SendeNachrichtEinmal( "Monitoring", "daten_alter", "Die importierten Artikeldaten sind älter als " + Monitoring.DatenAlterMinuten + " Minuten.");
			}
		}
		#endregion UeberwacheDaten

		#region HandleNummer
		/// <summary>
		/// Konvertiert Nummern
		/// </summary>
		/// <param name="nr">im Nummernformat des Systems</param>
		/// <returns>im System bearbeitbarer decimal-Wert</returns>
		private decimal? HandleNummer( string nr)
		{
			// Empty means "no value": callers then use their defaults, and the price and stock
			// links skip the row.
			if( String.IsNullOrWhiteSpace( nr))
			{
				return null;
			}

			if( !Decimal.TryParse( nr, NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out var d))
			{
				// Text that is present but cannot be parsed becomes 0 rather than null.
				d = 0;
			}

			return d;
		}
		#endregion HandleNummer

		#region HandleBool
		/// <summary>
		/// Konvertiert Verschiedene Wahrheitswerte
		/// </summary>
		/// <param name="wert">J oder 1 wird als 1 extrahiert, alles andere als 0</param>
		/// <returns>1 oder 0</returns>
		private int HandleBool( string wert)
		{
			// A null value reaches the default branch and gives 0.
			switch( wert?.Trim().ToUpper())
			{
				case "J":
				case "1":
					return 1;
				default:
					return 0;
			}
		}
		#endregion HandleBool

		#region Log
		/// <summary>
		/// fügt einen Text dem Log/Fehler hinzu
		/// </summary>
		/// <param name="text">Text, welcher hinzugefügt wird</param>
		private void Log( string text)
		{
			// Only collects text; nothing is sent until SendeLogWennNotwendig runs.
			LogMsg += text + "\n\n";
		}
		#endregion Log

		#region SendeNachrichtEinmal
		/// <summary>
		/// Sendet eine Nachricht an die eingestellten Empfänger, höchstens einmal in 60 Minuten je Grund
		/// </summary>
		private void SendeNachrichtEinmal( string import, string grund, string text)
		{
			// A stored "1" under this import and reason blocks repeats; a missing entry reads as
			// "0" and allows sending.
			if( TempDaten.LeseDaten( Allgemein.ModulKennungOptionen + "." + import + ".Fehler", grund, "0") == "0")
			{
				Nachricht.SendeNachrichtAnGruppe(
					null,
					Allgemein.ModulName,
					Monitoring.EmpfaengerBenachrichtigungen,
					"Problem beim CSV-Import aufgetreten",
					text,
					true);

				// The flag is written with 60 as its hold time, so the same reason can be reported
				// again after it has expired.
				TempDaten.SchreibeDaten( Allgemein.ModulKennungOptionen + "." + import + ".Fehler", grund, "1", 60);
			}
		}
		#endregion SendeNachrichtEinmal

		#region SendeLogWennNotwendig
		/// <summary>
		/// Sendet bei notwendigkeit Informationen an hinterlegte Personen
		/// </summary>
		private void SendeLogWennNotwendig()
		{
			// The log is sent as a single message for the whole run, covering errors from all
			// three imports.
			if( string.IsNullOrWhiteSpace( LogMsg) == false)
			{
				Nachricht.SendeNachrichtAnGruppe(
					null,
					Allgemein.ModulName,
					Monitoring.EmpfaengerBenachrichtigungen,
					"Problem beim Import aufgetreten",
					"Beim Versuch, den Import auszuführen, sind folgende Probleme aufgetreten:\n\n" + LogMsg,
					true);

				// Emptied after sending so the next run starts with an empty log.
				LogMsg = "";
			}
		}
		#endregion SendeLogWennNotwendig
	}
}
