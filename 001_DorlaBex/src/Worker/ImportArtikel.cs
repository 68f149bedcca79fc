/*
 * Imports article master data, suppliers, brands, prices and stock from tab-separated export files
 * into a PostgreSQL database, and applies order statuses from a semicolon-separated file. A
 * dispatcher timer starts a single background worker, which takes a shared lock and checks the
 * configured interval. The worker then applies the order-status file and imports at most one
 * article file per run. Each input file is renamed to a .cs~ working name before processing and to
 * .bak afterwards, so an interrupted run resumes from the working file. Every saved row is stamped
 * with the file's write time, and after a full daily file any row of this import key with a
 * different stamp is deleted.
 */
using CsvHelper;
using CSScriptLibrary;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using Npgsql;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using DorlaBex.BCSettings;
using brideTor;
using brideTor.Models.Std;
using DorlaBex.Models;
using DorlaBex.BCTools;
using brideTor.Models.Tools;
using Dapper;
using Semaphore = DorlaBex.BCTools.Semaphore;

namespace DorlaBex.Worker
{
	/// <summary>
	/// Keeps two connections that are opened and closed per run, per-file caches and a message
	/// buffer; all runs of its single background worker share this instance state.
	/// </summary>
	class ImportArtikel
	{
		/// <summary>
		/// Only wakes the worker; the real pacing comes from the interval check in Worker_DoWork.
		/// </summary>
		private readonly DispatcherTimer timerWorker        = new DispatcherTimer();
		/// <summary>
		/// Collects problem messages during one run; both user scripts read and extend it, and
		/// SendeLogWennNotwendig sends and empties it when the run ends.
		/// </summary>
		private          string          LogMsg             = "";

		/// <summary>
		/// A single worker, so IsBusy keeps a tick from starting a second run while one is still
		/// active.
		/// </summary>
		private BackgroundWorker Worker { get; set;} = new BackgroundWorker();
		
		/// <summary>
		/// Used only for looking up and writing article rows.
		/// </summary>
		private readonly NpgsqlConnection connectionMain = new NpgsqlConnection( brideTor.DB.ConnectionString);
		/// <summary>
		/// Used for statuses, suppliers, brands, warehouse, price lists, link tables and the
		/// cleanup deletes.
		/// </summary>
		private readonly NpgsqlConnection connectionTools = new NpgsqlConnection( brideTor.DB.ConnectionString);

		/// <summary>
		/// Keyed by supplier number; cleared at the start of each article file, so each supplier is
		/// written at most once per file.
		/// </summary>
		private Dictionary<string, Lieferant> LieferantenCache { get; set;} = new Dictionary<string, Lieferant>();
		/// <summary>
		/// Keyed by MarkeNr and holding the brand id; cleared per file like the supplier cache.
		/// </summary>
		private Dictionary<string, long> MarkenCache { get; set;} = new Dictionary<string, long>();
		/// <summary>
		/// Maps order id to the last status applied; never cleared, so a status line repeated in
		/// later files is skipped for as long as this object lives.
		/// </summary>
		private Dictionary<int, int> BestellStatusCache { get; set;} = new Dictionary<int, int>();
		
		/// <summary>
		/// Each input has a plain name and a .cs~ working name, and the working and .bak names are
		/// also derived with Path.ChangeExtension; ImportiereCSVDatei compares the derived working
		/// name with the daily working constant, so both must keep the same stem.
		/// </summary>
		private const string IMPORT_DATEI_GARROLIN_TAG = @"c:\shoptmp\export\artikel_daily.csv";
		private const string IMPORT_DATEI_GARROLIN_TAG_WORKING = @"c:\shoptmp\export\artikel_daily.cs~";
		private const string IMPORT_DATEI_GARROLIN_TAG_BAK = @"c:\shoptmp\export\artikel_daily.bak";
		private const string IMPORT_DATEI_GARROLIN_UPDATE = @"c:\shoptmp\export\artikel_time.csv";
		private const string IMPORT_DATEI_GARROLIN_UPDATE_WORKING = @"c:\shoptmp\export\artikel_time.cs~";
		private const string IMPORT_DATEI_GARROLIN_UPDATE_BAK = @"c:\shoptmp\export\artikel_time.bak";
		private const string IMPORT_DATEI_GARROLIN_STATUS = @"c:\shoptmp\export\best_status.csv";
		private const string IMPORT_DATEI_GARROLIN_STATUS_WORKING = @"c:\shoptmp\export\best_status.cs~";

		#region Konstruktor
		/// <summary>
		/// einfacher Konstruktur
		/// </summary>
		public ImportArtikel()
		{
			// Eventuell sind die Statistiken nicht vorhanden - aus diesem Grunde
			// erzeugen wir sie hier explizit
			Option.SchreibeOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Komplett", "start", "0");
			// Both "start" counters are reset to 0 on every construction, while "gesamt" is only
			// ever incremented, so "start" counts imports since this object was created.
			Option.SchreibeOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Update", "start", "0");

			// Wir überlassen die Arbeit dem Timer
			timerWorker.Tick += DispatcherTimer_Tick;
			// A 5-second tick only tries to start the worker; the configured interval in
			// Worker_DoWork decides whether anything is imported.
			timerWorker.Interval = new TimeSpan( 0, 0, 5);
			timerWorker.Start();
			
			Worker.DoWork += Worker_DoWork;
		}
        #endregion Konstruktor

        #region DispatcherTimer_Tick
		void DispatcherTimer_Tick( object sender, EventArgs e)
        {
			// Skips the tick while a previous run is still in progress instead of queueing another
			// run.
			if( Worker.IsBusy == false)
            {
				Worker.RunWorkerAsync();
			}
		}
        #endregion DispatcherTimer_Tick
		
		#region Worker_DoWork
		void Worker_DoWork( object sender, DoWorkEventArgs e)
		{

			// If other code holds the same shared lock object, this run is simply dropped until
			// the next tick.
			if( Monitor.TryEnter( Semaphore.WorkerImportArtikel))
			{
				try
				{
					// Any failure reading or parsing the stored timestamp is swallowed, so the
					// import then goes ahead as if the interval had elapsed.
					try
					{
						/*
						 * checken, ab der letzte Import länger als
						 * TimerImportArtikel Sekunden zurückliegt.
						 * Falls nein, dann sofort wieder zurück
						 */ 
						DateTime letzterImport = DateTime.Parse( Option.LeseOption( Settings.ModulKennungOptionen +  ".ImportArtikel.LetzterImport", "31-12-1970 00:00:00"));

						// Example: with TimerImportArtikel = 300 and a last import 120 seconds
						// ago, the sum lies in the future and the run returns at once; the outer
						// finally still releases the lock.
						if( letzterImport.AddSeconds( Settings.TimerImportArtikel) > DateTime.UtcNow)
						{
							return;
						}

						// The timestamp is written before the import starts, so a long or failing
						// import still counts as the last attempt.
						Option.SchreibeOption( Settings.ModulKennungOptionen +  ".ImportArtikel.LetzterImport", DateTime.UtcNow.ToString());
					}
					catch
					{
					}

					try
					{
						// Both connections are opened per run and closed in the finally below,
						// which also runs on the early returns.
						connectionMain.Open();
						connectionTools.Open();

						// A false result (status file locked, rename failed or shutdown) skips all
						// article files for this run.
						if( AktualisiereBestellStatus() == false)
						{
							return;
						}

						LogMsg = "";

						// Working files come first, so an import that stopped midway is finished
						// before newer files are taken; only one file is processed per run.
						if(	File.Exists( IMPORT_DATEI_GARROLIN_TAG_WORKING))
						{
							ImportiereCSVDatei( IMPORT_DATEI_GARROLIN_TAG_WORKING);
							return;
						}
						
						if(	File.Exists( IMPORT_DATEI_GARROLIN_UPDATE_WORKING))
						{
							ImportiereCSVDatei( IMPORT_DATEI_GARROLIN_UPDATE_WORKING);
							return;
						}
						
						if(	File.Exists( IMPORT_DATEI_GARROLIN_TAG))
						{
							// If the update file is not newer than the daily file, the daily
							// import already covers it and it is discarded; e.g. a daily file
							// written at 06:00 and an update written at 05:30 deletes the update.
							if(	File.Exists( IMPORT_DATEI_GARROLIN_UPDATE) && File.GetLastWriteTimeUtc( IMPORT_DATEI_GARROLIN_TAG) >= File.GetLastWriteTimeUtc( IMPORT_DATEI_GARROLIN_UPDATE))
							{
								// Datei ist älter
								File.Delete( IMPORT_DATEI_GARROLIN_UPDATE);
							}
							
							ImportiereCSVDatei( IMPORT_DATEI_GARROLIN_TAG);
							return;
						}
						
						// Reached only when no daily file exists, so an update file is imported
						// only on its own.
						if(	File.Exists( IMPORT_DATEI_GARROLIN_UPDATE))
						{
							ImportiereCSVDatei( IMPORT_DATEI_GARROLIN_UPDATE);
						}

					}
					finally
					{
						// Runs after every early return too, so messages gathered so far are sent
						// before the connections close.
						SendeLogWennNotwendig();

						connectionMain.Close();
						connectionTools.Close();
					}
				}
				finally
				{
					Monitor.Exit( Semaphore.WorkerImportArtikel);
				}
			}
		}
		
		#endregion Worker_DoWork

		#region AktualisiereBestellStatus
		/// <summary>
		/// Applies the order-status file and returns whether the caller may go on with the article
		/// import: true means there was no file or it was processed and moved to backup, false
		/// means it must be tried again on a later tick.
		/// </summary>
		private bool AktualisiereBestellStatus()
		{
			string dateiname = "";
			
			if(	File.Exists( IMPORT_DATEI_GARROLIN_STATUS))
			{
				dateiname = IMPORT_DATEI_GARROLIN_STATUS;
			}
			
			// Checked second, so an existing working file wins over a new plain file; the plain
			// file is then left for a later run.
			if(	File.Exists( IMPORT_DATEI_GARROLIN_STATUS_WORKING))
			{
				dateiname = IMPORT_DATEI_GARROLIN_STATUS_WORKING;
			}

			if( dateiname == "")
			{
				return true;
			}
			
			// A locked file is treated as still being written; returning false also holds back the
			// article import.
			if( Tools.IsFileLocked( dateiname))
			{
				return false;
			}

			// A plain file is first renamed to the working name, replacing any stale working file,
			// so processing always reads the working file.
			if( Path.GetExtension( dateiname) != ".cs~")
			{
				try
				{
					if( File.Exists( IMPORT_DATEI_GARROLIN_STATUS_WORKING))
					{
						File.Delete( IMPORT_DATEI_GARROLIN_STATUS_WORKING);
					}
					
					File.Move( IMPORT_DATEI_GARROLIN_STATUS, IMPORT_DATEI_GARROLIN_STATUS_WORKING);
				}
				catch( Exception)
				{
					// The notice is sent only while this TempDaten flag reads "0"; the flag is
					// then set to "1" with the value 60, so repeated failures do not send a notice
					// on every tick.
					if( TempDaten.LeseDaten( Settings.ModulKennungOptionen +  ".BearbeiteStatus.Fehler", "workfile_erstellen", "0") == "0")
					{
						Nachricht.SendeNachrichtAnGruppe(
							null, 
							"Connector für GARROLIN ShopControl3",
							Settings.EmpfaengerBenachrichtigungen,
							"Problem beim Import der ShopControl Status-Daten aufgetreten",
							"Beim Versuch, die Datei.\n\n" + IMPORT_DATEI_GARROLIN_STATUS + "\n\nin\n\n" + IMPORT_DATEI_GARROLIN_STATUS_WORKING + "\n\numzubenennen ist ein Fehler aufgetreten.",
							true);
						
						TempDaten.SchreibeDaten( Settings.ModulKennungOptionen +  ".BearbeiteStatus.Fehler", "workfile_erstellen", "1", 60);
					}
					
					return false;
				}
			}

			// Each line is "orderId;status"; a missing column counts as 0, and a non-numeric one
			// makes Convert.ToInt32 throw out of this method.
			foreach( string zeile in File.ReadAllLines( IMPORT_DATEI_GARROLIN_STATUS_WORKING))
			{
				// On shutdown the timer is stopped and the working file stays in place, so the
				// next start resumes it.
				if( Zaltetix.TesteSystemAufShutdown())
				{
					timerWorker.Stop();
					return false;
				}

				string[] felder = zeile.Split( ';');
				
				Int32 bestellID =  felder.Length > 0 ? Convert.ToInt32( felder[0]) : 0;
				Int32 bestellStatus =  felder.Length > 1 ? Convert.ToInt32( felder[1]) : 0;
				
				Int32 tempCacheStatus;
				
				// Example: a line "512;1000" while the cache already holds 512 → 1000 is skipped
				// without a database read.
				if( BestellStatusCache.TryGetValue( bestellID, out tempCacheStatus))
				{
					if( tempCacheStatus == bestellStatus)
					{
						/*
						 * Der Status ist bereits im Cache. Wir behandeln
						 * ihn daher nicht noch einmal
						 */
						continue;
					}
				}

				// Order ids not found in the database are ignored and not cached, so they are
				// looked up again in every later file.
				Bestellung dbBestellung = connectionTools.Get<Bestellung>( bestellID);
				
				if( dbBestellung != null)
				{
					// Bestellung gefunden
					if( dbBestellung.Status_WWS != bestellStatus)
					{
						// The change time is set only when the status really differs, but the row
						// is updated in either case.
						dbBestellung.Status_WWS = bestellStatus;
						dbBestellung.Status_WWS_geaendertAm = DateTime.UtcNow;
					}
					connectionTools.Update( dbBestellung);

					// From status 1000 on, every position of the order is marked as processed.
					if( bestellStatus >= 1000)
					{
						// Positionen auf bereits verarbeitet setzen
						foreach( Bestellposition dbBestPos in connectionTools.GetList<Bestellposition>( "where id_bestellung = @idb", new { idb = bestellID}))
						{
							dbBestPos.InWWsVerarbeitet = 1;
							connectionTools.Update( dbBestPos);
						}
					}

					// im Cache vermerken
					BestellStatusCache.Remove( bestellID);
					// Remove then Add replaces any older cached status for this order.
					BestellStatusCache.Add( bestellID, bestellStatus);
					
				}
			}

			// The whole file has been applied, so it is renamed to its .bak name and is not read
			// again.
			ErstelleBackup( IMPORT_DATEI_GARROLIN_STATUS_WORKING);

			return true;
		}
		#endregion AktualisiereBestellStatus
		
		#region ImportiereCSVDatei
		/// <summary>
		/// Imports one article file. It renames the file to its working name, checks its size and
		/// compiles both user scripts, then turns each row into an article with supplier, brand,
		/// price and stock links. Afterwards it deletes stale rows (daily file only), updates the
		/// counters and moves the file to backup.
		/// </summary>
		private void ImportiereCSVDatei( string file)
		{
			// A locked file is left untouched and retried on a later tick.
			if( Tools.IsFileLocked( file))
			{
				return;
			}

			// For a file that already has the working name this gives the same path, so the rename
			// below is skipped.
			string dateinameWorking = Path.ChangeExtension( file, "cs~");
			
			if( Path.GetExtension( file) != ".cs~")
			{
				try
				{
					if( File.Exists( dateinameWorking))
					{
						File.Delete( dateinameWorking);
					}
					
					File.Move( file, dateinameWorking);
				}
				catch( Exception)
				{
					if( TempDaten.LeseDaten( Settings.ModulKennungOptionen +  ".ImportiereArtikel.Fehler", "workfile_erstellen", "0") == "0")
					{
						Nachricht.SendeNachrichtAnGruppe(
							null, 
							"Connector für GARROLIN ShopControl3",
							Settings.EmpfaengerBenachrichtigungen,
							"Problem beim Import der ShopControl-Daten aufgetreten",
							"Beim Versuch, die Datei.\n\n" + file + "\n\nin\n\n" + dateinameWorking + "\n\numzubenennen ist ein Fehler aufgetreten.",
							true);
						
						TempDaten.SchreibeDaten( Settings.ModulKennungOptionen +  ".ImportiereArtikel.Fehler", "workfile_erstellen", "1", 60);
					}
					
					return;
				}
			}

			// Only the daily file is size-checked; update files may be small.
			if( dateinameWorking == IMPORT_DATEI_GARROLIN_TAG_WORKING)
			{
				// Integer division truncates: a 2047-byte file counts as 1 KB and is rejected if
				// MinGroesseDatei is 2. A rejected file goes straight to backup, so it is not
				// retried.
				if( new System.IO.FileInfo( dateinameWorking).Length / 1024 < Settings.MinGroesseDatei)
				{
					if( TempDaten.LeseDaten( Settings.ModulKennungOptionen +  ".ImportiereArtikel.Fehler", "datei_zu_klein", "0") == "0")
					{
						Nachricht.SendeNachrichtAnGruppe(
							
							null, 
							"Connector für GARROLIN ShopControl3",
							Settings.EmpfaengerBenachrichtigungen,
							"Problem beim Import der ShopControl-Daten aufgetreten",
							"Die Datei \n\n" + dateinameWorking + "\n\nist kleiner als die erlaubten\n\n" + Settings.MinGroesseDatei + " KB\n\nAus diesem Grunde wird sie sicherheitshalber nicht importiert.\n\nUm sie dennoch zu importieren, können Sie den Wert der Dateigröße innerhalb der Einstellungen verändern.",
							true);
						
						TempDaten.SchreibeDaten( Settings.ModulKennungOptionen +  ".ImportiereArtikel.Fehler", "datei_zu_klein", "1", 60);
					}
					
					ErstelleBackup( dateinameWorking);
					
					return;
				}
			}
			
			SimpleLog.Info( "Lese C# CSV-Skript", true);
			CSScriptLibrary.CSScript.EvaluatorConfig.Engine = EvaluatorEngine.CodeDom;

			dynamic scriptCSV;

			try
			{
				// The configured script text becomes the body of BearbeiteDaten, placed before the
				// final return of csvDaten; it gets the row counter, the parsed row and the stored
				// article. A body that returns null makes the loop skip the row, and the script's
				// Log appends to its own LogMsg, which the loop copies in and out.
				scriptCSV = CSScript.Evaluator.LoadCode( @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public DorlaBex.Models.CsvArtikel BearbeiteDaten(int zaehler, DorlaBex.Models.CsvArtikel csvDaten, brideTor.Models.Std.Artikel y42Artikel)
                {
" + Settings.ScriptArtikelCSV + @"
                    return csvDaten;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }");
			}
			catch( csscript.CompilerException)
			{
				// A compile error sends at most one notice while the flag is set, moves the file
				// to backup and abandons it, so this file is not imported even after the script is
				// corrected.
				if( TempDaten.LeseDaten( Settings.ModulKennungOptionen +  ".ImportiereArtikel.Fehler", "csv_script_fehlerhaft", "0") == "0")
				{
					Nachricht.SendeNachrichtAnGruppe(
						null, 
						"Connector für GARROLIN ShopControl3",
						Settings.EmpfaengerBenachrichtigungen,
						"Problem beim Import der Artikel,Lieferanten und Marken aufgetreten",
						"Das CSV-Daten Skript ist fehlerhaft.\n\nBitte gehen Sie in die Einstellungen des Connectors für GARROLIN ShopControl3 und bearbeiten Sie es dort.\n\n",
						true);
					
					TempDaten.SchreibeDaten( Settings.ModulKennungOptionen +  ".ImportiereArtikel.Fehler", "csv_script_fehlerhaft", "1", 60);
				}
				
				ErstelleBackup( dateinameWorking);
				
				return;
			}

			SimpleLog.Info( "Lese C# y42-Skript", true);
			
			dynamic scriptY42;

			try
			{
				// Same construction for the article script: its body runs before artikelNeu is
				// returned and receives the mapped new article and the stored old one.
				scriptY42 = CSScript.Evaluator.LoadCode( @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Std.Artikel BearbeiteArtikel(int zaehler, brideTor.Models.Std.Artikel artikelNeu, brideTor.Models.Std.Artikel artikelAlt)
                {
" + Settings.ScriptArtikelY42 + @"
                    return artikelNeu;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }");
			}
			catch( csscript.CompilerException)
			{
				if( TempDaten.LeseDaten( Settings.ModulKennungOptionen +  ".ImportiereArtikel.Fehler", "y42_script_fehlerhaft", "0") == "0")
				{
					Nachricht.SendeNachrichtAnGruppe(
						null, 
						"Connector für GARROLIN ShopControl3",
						Settings.EmpfaengerBenachrichtigungen,
						"Problem beim Import der Artikel,Lieferanten und Marken aufgetreten",
						"Das zaltetix-Import Skript ist fehlerhaft.\n\nBitte gehen Sie in die Einstellungen des Connectors für GARROLIN ShopControl3 und bearbeiten Sie es dort.\n\n",
						true);
					
					TempDaten.SchreibeDaten( Settings.ModulKennungOptionen +  ".ImportiereArtikel.Fehler", "y42_script_fehlerhaft", "1", 60);
				}
				
				ErstelleBackup( dateinameWorking);
				
				return;
			}

			// StandImportdaten ermitteln
			DateTime standImportDaten = File.GetLastWriteTimeUtc( dateinameWorking);
			
			// Lager ermitteln, ggf. anlegen
			long					lagerId                 = GarrolinLagerId();
			// The warehouse and the two price lists are found or created once per file, and their
			// ids are reused for every row; standImportDaten, the working file's write time,
			// stamps every row touched by this file.
			long					preislisteId            = GarrolinPreislisteId();
			long					preislisteVk2Id         = GarrolinPreislisteVk2Id();
			
			// Datencacheing vorbereiten
			LieferantenCache.Clear();
			// Clearing per file makes supplier and brand data from the new file be written again
			// at least once.
			MarkenCache.Clear();
			
			SimpleLog.Info( "Lese CSV-Datei", true);

			// Editions not listed below keep a limit of 1,000,000 and the text "unbekannt".
			Int32 artikelMax = 1000000;
			string editionText = "unbekannt";
			
			switch( Lizenz.Edition)
			{
				case 100:
					editionText = "Ultralight";
					artikelMax = 1000;
					break;
	
				case 200:
					editionText = "Light";
					artikelMax = 5000;
					break;
	
				case 300:
					editionText = "Standard";
					artikelMax = 25000;
					break;
	
				case 400:
					editionText = "Professional";
					artikelMax = 100000;
					break;
	
				case 500:
					editionText = "Enterprise";
					artikelMax = 250000;
					break;
	
			}

			// Allows 10 percent over the licensed limit, e.g. Standard: 25000 × 1.1 = 27500 rows.
			Int32 max = Convert.ToInt32( artikelMax * ( 1.1));
			
			string letzterKorrekterArtikel = "";
			
			try
			{
				// The file is read as code page 1252 with the invariant culture; numeric values
				// are parsed separately in German format by HandleNummer.
				using( StreamReader rd = new StreamReader( dateinameWorking, Encoding.GetEncoding( 1252)))
				{
				using( CsvReader csv = new CsvReader( rd, CultureInfo.InvariantCulture))
				{

				// Tab-delimited; with MissingFieldFound set to null, a missing column does not
				// throw.
				csv.Configuration.Delimiter = "\t";
				csv.Configuration.MissingFieldFound = null;    // Fehlende Felder ignorieren
				// Read then ReadHeader consumes the first line as the header, so later GetField
				// calls can use column names.
				csv.Read();
				csv.ReadHeader();

                // Counts saved articles starting at 1; it grows only after a successful save, so
                // skipped rows do not count toward the limit.
                int zaehler = 1;
				bool maxErreicht = false;
				
                while( csv.Read())
                {
					
					// Returning here skips cleanup, statistics and backup; the working file
					// remains and is resumed on a later run.
					if( Zaltetix.TesteSystemAufShutdown())
					{
						timerWorker.Stop();
						return;
					}
					
					// CPU-Überwachung
					Zaltetix.BeachteCPULeistung( 1);

					/*
					 *  Artikeldaten holen
					 * 
					 */
					
					SimpleLog.Info( "Lese Artikel aus CSV-Datei", true);
					CsvArtikel csvArt = FuelleArtikel( csv);
					
					// aus der Datenbank holen
					IEnumerable<Artikel> dbArtikelListe = connectionMain.GetList<Artikel>( new { import_kennung = Settings.ModulKennungOptionen, import_id = csvArt.Id});

					// The first match is by import key and the row's IndexNr, so repeat imports
					// hit the same record; failing that, the composed article number
					// "supplier;article" (e.g. "100;A-7") is tried, which lets an existing article
					// be taken over under this import key.
					Artikel dbArticleOld = dbArtikelListe.FirstOrDefault();
					Artikel dbArt = dbArtikelListe.FirstOrDefault();
					
					// Ist der Datensatz schon vorhanden?
					if( dbArticleOld == null)
					{
						// nein, also mal schauen, ob vielleicht
						// ein Datensatz mit der Artikelnummer vorhanden ist
						
						dbArtikelListe = connectionMain.GetList<Artikel>( new { artikelnummer = csvArt.LieferantenNummer + ";" + csvArt.ArtikelNummer});
						
						dbArticleOld = dbArtikelListe.FirstOrDefault();
						dbArt = dbArtikelListe.FirstOrDefault();
						
					}

					// Ist an dieser Stelle immer noch nichts
					// vorhanden, wird ein neuer angelegt
					if( dbArticleOld == null)
					{
						// With no match both variables get a fresh article with Id 0, which the
						// save step inserts.
						dbArticleOld = new Artikel();
						dbArt = new Artikel();
					}

					/*
					 * 
					 * Artikeldaten bearbeiten und mit den vorhandenen Daten speichern
					 * 
					 */

					try
					{
						scriptCSV.LogMsg = LogMsg;
						// If the script throws, the message is logged and the unmodified row is
						// used, because the assignment never happens.
						csvArt = scriptCSV.BearbeiteDaten( zaehler, csvArt, dbArticleOld);
						LogMsg = scriptCSV.LogMsg;
					}
					catch( Exception ex)
					{
						Log( "Das CSV-Artikel Skript hat einen Laufzeitfehler verursacht.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen des DorlaBexs und bearbeiten Sie es dort.");
					}
					
					// A null row from the script skips this row without counting it.
					if( csvArt != null)
					{
						// The limit is checked before saving, so with max 1100 the row reached
						// while zaehler is 1101 ends the loop.
						if( zaehler > max)
						{
							maxErreicht = true;
							break;
						}
						
						// ImportKennung prüfen
						dbArt.ImportKennung = Settings.ModulKennungOptionen;
						dbArt.ImportId = csvArt.Id;
						dbArt.ImportStand = standImportDaten;
						
						// Lieferant speichern
						Lieferant dbLieferant = SpeichereLieferant( csvArt, standImportDaten);
						// The supplier is saved, or taken from the cache, before the article so
						// its id can be set as the main supplier.
						dbArt.HauptlieferantId = dbLieferant.Id;
						
						// Marke prüfen
						if(
							string.IsNullOrWhiteSpace( csvArt.MarkeNr) == false
							&&
							csvArt.MarkeNr != "0"
						)
						{
							// An empty or "0" brand number falls back to the supplier's own brand
							// created in SpeichereLieferant.
							dbArt.MarkeId = HandleMarke( csvArt, standImportDaten);
						}
						else
						{
							// Hauptmarke des Lieferanten
							dbArt.MarkeId = dbLieferant.HauptmarkeId;
						}
						
						// Supplier number and article number joined by ";", the same key the
						// fallback lookup above searches for.
						dbArt.Artikelnummer = csvArt.LieferantenNummer + ";" + csvArt.ArtikelNummer;
						dbArt.ArtikelnummerHersteller = csvArt.ArtikelNummer;
						
						dbArt.Warnhinweis = csvArt.GefahrenText;

						// An invalid GTIN is stored as "" rather than rejecting the row.
						dbArt.Gtin = Tools.IstGTINKorrekt( csvArt.Gtin) ? csvArt.Gtin : "";
						
						dbArt.Bezeichnung = csvArt.Bezeichnung;
						dbArt.Zusatz = csvArt.Bezeichnung2;
						dbArt.Langtext = csvArt.Zusatz;
						
						// Empty amounts fall back to 0 for minimum stock and 1 for the two units,
						// while weight and UVP stay null when empty.
						dbArt.Mindestbestand = HandleNummer( csvArt.MindestBestand) ?? 0;

						dbArt.Verkaufseinheit = HandleNummer( csvArt.VerkaufsEinheit) ?? 1;
						dbArt.Verpackungseinheit = HandleNummer( csvArt.VerpackungsEinheit) ?? 1;
						dbArt.Preiseinheit = 1;

						dbArt.Gewicht = HandleNummer( csvArt.Gewicht);
						
						dbArt.Uvp = HandleNummer( csvArt.Uvp);

						try
						{
							// Convert.ToInt16 throws on empty or non-numeric input, which skips
							// the row with a log entry that names the last good article.
							dbArt.SteuersatzKennung = (Int32) (Convert.ToInt16( csvArt.MwSt));
						}
						catch
						{
							Log( "Der Artikel.\n" + csvArt.ArtikelNummer + " " + csvArt.Bezeichnung + "\nhat fehlerhafte MwSt-Angaben. Aus diesem Grunde wurde er NICHT importiert.\nZuletzt eingelesener Artikel: " +  letzterKorrekterArtikel);
							continue;
						}

						/*
						 * Zaltetix kennt nur 0 = keine Steuer, 1 = 19%, 2 = 7%, wir kümmern uns daher direkt um Steuer = 3 mehrere Sätze
						 */
						if( dbArt.SteuersatzKennung == 3)
						{
							dbArt.SteuersatzKennung = 0;
						}
						
						try
						{
							dbArt.GrundpreisMenge = HandleNummer( csvArt.GpMenge);
							dbArt.GrundpreisBezugEinheit = csvArt.GpEinheit;
							
							if(string.IsNullOrEmpty( csvArt.GpBezug))
							{
							    dbArt.GrundpreisBezugMenge = 0;
							}
							else
							{
							    // Must be a whole number: "100" passes, while "1,5" throws and
							    // skips the row.
							    dbArt.GrundpreisBezugMenge = Convert.ToInt32( csvArt.GpBezug);
							}
							
							// Rejects a base-price quantity of 0 or less when a positive reference
							// quantity is given, e.g. GP_Menge "0" with GP_Bezugsmenge "100"; an
							// unparseable GP_Menge also becomes 0 through HandleNummer and is
							// rejected the same way.
							if(
								dbArt.GrundpreisMenge <= 0 && dbArt.GrundpreisMenge != null
								&&
								dbArt.GrundpreisBezugMenge > 0 && dbArt.GrundpreisBezugMenge != null
							)
							{
							    throw new Exception();
							}
						}
						catch
						{
							Log( "Der Artikel.\n\n" + csvArt.ArtikelNummer + " " + csvArt.Bezeichnung + "\n\nhat fehlerhafte Grundpreisangaben. Aus diesem Grunde wurde er NICHT importiert.");
							continue;
						}

						dbArt.ArtikelgruppeKennung = csvArt.IWarengruppe;
						// Inverted: RabattSperre "J" or "1" gives Rabattfaehig 0, and any other
						// value gives 1.
						dbArt.Rabattfaehig = HandleBool( csvArt.RabattSperre) == 1 ? 0 : 1;

						dbArt.Bonusfaehig = HandleBool( csvArt.BonusFaehig);

						// Datum muss das Format YYYYMMDD haben
						try
						{
							// Any other format or an empty value leaves the first stock booking
							// null.
							dbArt.ErsteLagerbuchung = DateTime.ParseExact( csvArt.ErsterEinkauf, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None);
						}
						catch
						{
							dbArt.ErsteLagerbuchung = null;
						}

					    dbArt.Info_1 = csvArt.Info1;
						dbArt.Info_2 = csvArt.Info2;
						dbArt.Info_3 = csvArt.Info3;
						dbArt.Info_4 = csvArt.Info4;
						dbArt.Info_5 = csvArt.Info5;	
						// Info_6 takes the shop-visibility flag, and Info_7 to Info_16 take the
						// ten shop info fields.
						dbArt.Info_6 = csvArt.ShowInShop;
						dbArt.Info_7 = csvArt.IShopInfo1;
						dbArt.Info_8 = csvArt.IShopInfo2;
						dbArt.Info_9 = csvArt.IShopInfo3;
						dbArt.Info_10 = csvArt.IShopInfo4;
						dbArt.Info_11 = csvArt.IShopInfo5;
						dbArt.Info_12 = csvArt.IShopInfo6;
						dbArt.Info_13 = csvArt.IShopInfo7;
						dbArt.Info_14 = csvArt.IShopInfo8;
						dbArt.Info_15 = csvArt.IShopInfo9;
						dbArt.Info_16 = csvArt.IShopInfo10;

						// Id and CheckSystemdienst are saved here and restored after the article
						// script, so the script cannot change them.
						long idBackup = dbArt.Id;
						string checkSystemdienst = dbArt.CheckSystemdienst;
						
						try
						{
							scriptY42.LogMsg = LogMsg;
							// Unlike a failure in the CSV script, an exception here skips the row.
							dbArt = scriptY42.BearbeiteArtikel( zaehler, dbArt, dbArticleOld);
							LogMsg = scriptY42.LogMsg;
						}
						catch( Exception ex)
						{
							Log( "Das zaltetix-Import Skript hat einen Laufzeitfehler verursacht.\n\n" + ex.Message + "\n\nBitte gehen Sie in die Einstellungen des CSVConnectors und bearbeiten Sie es dort.");
							continue;
						}

						if( dbArt != null)
						{

							// die ID muss der des Artikels entsprechen
							dbArt.Id = idBackup;

							// ImportKennung prüfen
							dbArt.ImportKennung = Settings.ModulKennungOptionen;
							dbArt.ImportStand = standImportDaten;
							dbArt.CheckSystemdienst = checkSystemdienst;

							// Artikel oder Update speichern
							try
							{
								// An Id above 0 means an existing article is updated; otherwise
								// Insert returns the new id, which the link methods below need.
								if( dbArt.Id > 0)
								{
									connectionMain.Update( dbArt);
								}
								else
								{
									dbArt.Id = connectionMain.Insert<Artikel>( dbArt).Value;
								}
							}
							catch( Exception ex)
							{
								// A failed write skips the links, so no link rows are written for
								// an unsaved article.
								Log( "Beim Versuch, den Artikel " + dbArt.Artikelnummer + " " + dbArt.Bezeichnung + " in die DB zu schreiben ist folgender Fehler aufgetreten:\n\n" + ex.Message + "\n\n");
								continue;
							}
							
							// Verknüpfungen vornehmen
							VerknuepfeArtikelMitLieferant( csvArt, dbArt, dbLieferant, standImportDaten);
							// Both price lists take OriginalPreis as the reference; the second one
							// is filled from the VK2 column.
							VerknuepfeArtikelMitPreisListe( csvArt.Preis, csvArt.OriginalPreis, dbArt, preislisteId, standImportDaten);
							VerknuepfeArtikelMitPreisListe( csvArt.Vk2, csvArt.OriginalPreis, dbArt, preislisteVk2Id, standImportDaten);
							VerknuepfeArtikelMitLager( csvArt, dbArt, lagerId, standImportDaten);

							zaehler++;
							// Names this row in later error messages about unreadable rows.
							letzterKorrekterArtikel = csvArt.LieferantenNummer + " " + csvArt.LieferantenName + " " + csvArt.ArtikelNummer + " " + csvArt.Bezeichnung;
						}
					}	
				}
				
				// maxErreicht means rows past max were dropped; otherwise a count above artikelMax
				// means the tolerance was used but every row still fit.
				if( maxErreicht)
				{
					Log( "Sie haben zaltetix für GARROLIN ShopControl in der Edition " + editionText + " lizenziert. Diese ist auf maximal " + artikelMax + " zu verwaltende Artikel beschränkt. \nAktuell haben Sie mehr zu importierende Artikel.\n\nDavon wurden " + max + " Artikel importiert.\n\nBitte lizenzieren Sie eine andere Edition oder importieren Sie weniger Artikel in Ihr zaltetix - System.");

				}
				else if( zaehler > artikelMax)
				{
					Log( "Sie haben zaltetix für GARROLIN ShopControl in der Edition " + editionText + " lizenziert. Diese ist auf maximal " + artikelMax + " zu verwaltende Artikel beschränkt. \nAktuell haben Sie mehr zu importierende Artikel.\n\nBis zu einem Limit von " + max + " werden Ihre Artikel noch importiert.\n\nBitte lizenzieren Sie eine andere Edition oder importieren Sie weniger Artikel in Ihr zaltetix - System.");
				}
            }
			}
			}
			catch( Exception ex)
			{
				// A read error ends the loop, but the code below still runs: cleanup for a daily
				// file, statistics and backup.
				Log( "Beim Versuch, die CSV-Datei zu lesen ist folgender Fehler aufgetreten:\n\n" + ex.Message + "\n\nletzter erfolgreich eingelesener Artikel: " +  letzterKorrekterArtikel);
			}
			
			// Only a daily file triggers deletion of rows whose stamp differs from this file's
			// write time; update files only add or change rows.
			if( dateinameWorking == IMPORT_DATEI_GARROLIN_TAG_WORKING)
			{
				// Alle Daten aussortieren, die nicht importiert wurden
				DelDaten( "marken", standImportDaten);
				DelDaten( "lieferanten", standImportDaten);
				DelDaten( "artikel", standImportDaten);
				DelDaten( "artikel_lieferanten_r", standImportDaten);
				DelDaten( "artikel_lager_r", standImportDaten);
				DelDaten( "artikel_preislisten_r", standImportDaten);
				
				// Statistiken erhöhen
				Int32 zaehlerGesamt = Convert.ToInt32( Option.LeseOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Komplett", "gesamt", "0"));
				zaehlerGesamt++;
				Option.SchreibeOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Komplett", "gesamt", zaehlerGesamt.ToString());
				
				Int32 zaehlerStart = Convert.ToInt32( Option.LeseOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Komplett", "start", "0"));
				zaehlerStart++;
				Option.SchreibeOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Komplett", "start", zaehlerStart.ToString());
				
				// The time is stored in UTC in the form "dd.MM.yyyy HH:mm:ss".
				Option.SchreibeOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Komplett", "zeit", DateTime.UtcNow.ToString( "dd.MM.yyyy HH:mm:ss"));
			}
			else
			{
				// Statistiken erhöhen
				Int32 zaehlerGesamt = Convert.ToInt32( Option.LeseOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Update", "gesamt", "0"));
				zaehlerGesamt++;
				Option.SchreibeOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Update", "gesamt", zaehlerGesamt.ToString());
				
				Int32 zaehlerStat = Convert.ToInt32( Option.LeseOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Update", "start", "0"));
				zaehlerStat++;
				Option.SchreibeOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Update", "start", zaehlerStat.ToString());
				
				Option.SchreibeOption( Settings.ModulKennungOptionen +  ".ArtikelImport.Update", "zeit", DateTime.UtcNow.ToString( "dd.MM.yyyy HH:mm:ss"));
			}
			
			// The processed working file is renamed to .bak, so it is not picked up again.
			ErstelleBackup( dateinameWorking);
		}
		#endregion ImportiereCSVDatei

		#region ErstelleBackup
		/// <summary>
		/// Renames a file to the same name with .bak, replacing an older backup. If that fails, a
		/// notice is sent and the file is deleted so a later run cannot pick it up again; a failing
		/// delete is ignored.
		/// </summary>
		private void ErstelleBackup( string dateiname)
		{
			
			string backupname = Path.ChangeExtension( dateiname, "bak");

			try
			{
				if( File.Exists( backupname))
				{
					File.Delete( backupname);
				}

				File.Move( dateiname, backupname);
			}
			catch( Exception)
			{
				Nachricht.SendeNachrichtAnGruppe(
					null, 
					"Connector für GARROLIN ShopControl3",
					Settings.EmpfaengerBenachrichtigungen,
					"Problem beim Import der ShopControl-Daten aufgetreten",
					"Beim Versuch, die Datei.\n\n" + dateiname + "\n\nin\n\n" + backupname + "\n\numzubenennen ist ein Fehler aufgetreten.",
					true);
				
				try
				{
					File.Delete( dateiname);
				}
				catch( Exception)
				{
				}
			}
		}
		#endregion ErstelleBackup

		#region DelDaten
		private void DelDaten( string tabelle, DateTime standImportDaten)
		{
			
			// Deletes in batches of at most 5000 matching ids per statement and repeats until
			// nothing is removed.
			using( NpgsqlCommand cmd = new NpgsqlCommand( "delete from std." + tabelle + " where id IN (SELECT id FROM std." + tabelle + " where import_kennung = @ik and import_stand != @is ORDER BY id LIMIT 5000)", connectionTools))
			{
				// The table name comes from the fixed literals ImportiereCSVDatei passes in. Only
				// rows of this import key whose stamp differs from the file's stamp are removed;
				// e.g. 12000 stale rows take passes of 5000, 5000 and 2000, and a fourth pass
				// returning 0 ends the loop.
				cmd.Parameters.AddWithValue( "@is", standImportDaten);
				cmd.Parameters.AddWithValue( "@ik", Settings.ModulKennungOptionen);

				Int32 gelöscht = 0;
				
				do
				{
					gelöscht = cmd.ExecuteNonQuery();
				}while( gelöscht > 0);
	
			}
		}
		#endregion DelDaten

		#region GarrolinLagerId
		/// <summary>
		/// Finds the warehouse with import id "master" or creates it; it is saved only when it is
		/// new or when HatAutomatik was 1, which is reset to 0.
		/// </summary>
		private Int64 GarrolinLagerId()
		{
			bool speichern = false;

			Lager dbLager = connectionTools.GetList<Lager>( new { import_kennung = Settings.ModulKennungOptionen, import_id = "master"}).FirstOrDefault();
				
			if( dbLager == null)
			{
				speichern = true;
				
				dbLager = new Lager
				{
					ImportKennung = Settings.ModulKennungOptionen,
					ImportId = "master",
					Name = "Garrolin Warenwirtschaft",
					Bemerkung = "Dieses Lager wurde von zaltetix für GARROLIN ShopControl 3 angelegt. Der Warenbestand, den ShopControl übermittelt, wird mit diesem Lager synchronisiert. Sie dürfen dieses Lager frei bearbeiten (umbenennen und diese Bemerkung ändern). Sollten Sie es löschen, wird es automatisch wieder neu angelegt."
				};
			}
			
			if( dbLager.HatAutomatik == 1)
			{
				speichern = true;
				dbLager.HatAutomatik = 0;
			}

			if( speichern)
			{
				if( dbLager.Id == 0)
				{
					dbLager.Id = connectionTools.Insert<Lager>(dbLager).Value;
				}
				else
				{
					connectionTools.Update(dbLager);
				}
			}

			return dbLager.Id;
		}
		#endregion GarrolinLagerId

		#region GarrolinPreislisteId
		/// <summary>
		/// Finds the "master" price list of this import key or inserts it; an existing list is
		/// returned unchanged.
		/// </summary>
		private Int64 GarrolinPreislisteId()
		{
			Preisliste dbPreisliste = connectionTools.GetList<Preisliste>( new { import_kennung = Settings.ModulKennungOptionen, import_id = "master"}).FirstOrDefault();
				
			if( dbPreisliste == null)
			{
				dbPreisliste = new Preisliste
				{
					ImportKennung = Settings.ModulKennungOptionen,
					ImportId = "master",
					Name = "Garrolin Warenwirtschaft",
					Bemerkung = "Diese Preisliste wurde von zaltetix für GARROLIN ShopControl 3 angelegt. Der Verkaufspreis, den ShopControl übermittelt, wird mit dieser Preisliste synchronisiert. Sie dürfen diese Preisliste frei bearbeiten (umbenennen und diese Bemerkung ändern). Sollten Sie sie löschen, wird sie automatisch wieder neu angelegt."
				};
				
                dbPreisliste.Id = connectionTools.Insert<Preisliste>(dbPreisliste).Value;
			}

			return dbPreisliste.Id;
		}
		#endregion GarrolinPreislisteId
		
		#region GarrolinPreislisteVk2Id
		/// <summary>
		/// Same as GarrolinPreislisteId, but for the second price list with import id "master_vk2".
		/// </summary>
		private Int64 GarrolinPreislisteVk2Id()
		{
			Preisliste dbPreisliste = connectionTools.GetList<Preisliste>( new { import_kennung = Settings.ModulKennungOptionen, import_id = "master_vk2"}).FirstOrDefault();
				
			if( dbPreisliste == null)
			{
				dbPreisliste = new Preisliste(){
					ImportKennung = Settings.ModulKennungOptionen,
					ImportId = "master_vk2",
					Name = "Garrolin Warenwirtschaft VK2",
					Bemerkung = "Diese Preisliste wurde von zaltetix für GARROLIN ShopControl 3 angelegt. Der Verkaufspreis 2, den ShopControl übermittelt, wird mit dieser Preisliste synchronisiert. Sie dürfen diese Preisliste frei bearbeiten (umbenennen und diese Bemerkung ändern). Sollten Sie sie löschen, wird sie automatisch wieder neu angelegt."
				};
				 dbPreisliste.Id = connectionTools.Insert<Preisliste>(dbPreisliste).Value;
			}

			return dbPreisliste.Id;
		}
		#endregion GarrolinPreislisteVk2Id
		#region VerknuepfeArtikelMitPreisListe
		/// <summary>
		/// Writes the quantity-1 price of one article into a price list; the lookup takes the row
		/// with the smallest quantity not above 1. ImportId joins the two ids, e.g. article 42 in
		/// list 7 gives "42~7".
		/// </summary>
		private void VerknuepfeArtikelMitPreisListe( string preis, string originalPreis, Artikel dbArtikel, Int64 idPreisliste, DateTime datenStand)
		{
			ArtikelPreislisteR dbArtikelPreisliste = connectionTools.GetList<ArtikelPreislisteR>( "where id_artikel = @id_artikel and id_preisliste = @id_preisliste and anzahl <= @anzahl order by anzahl asc", new { id_artikel = dbArtikel.Id, id_preisliste = idPreisliste, anzahl = 1 }).FirstOrDefault();
				
			if( dbArtikelPreisliste == null)
			{
				dbArtikelPreisliste = new ArtikelPreislisteR{
					IdArtikel = dbArtikel.Id,
					IdPreisliste = idPreisliste
				};
			}

			dbArtikelPreisliste.ImportKennung = Settings.ModulKennungOptionen;
			dbArtikelPreisliste.ImportId = dbArtikel.Id.ToString() + "~" + idPreisliste.ToString();
			dbArtikelPreisliste.ImportStand = datenStand;

			decimal? originalPreisDezimal = HandleNummer( originalPreis);
			decimal? preisDezimal         = HandleNummer( preis);
			
			if(
				preisDezimal == null)
			{
				// An empty price returns before saving, so an existing link keeps its old stamp
				// and is removed by the next daily cleanup.
				return;
			}
				
			dbArtikelPreisliste.Preis = preisDezimal ?? 0;

			// A reference price is kept only when the price is lower, e.g. Preis "9,99" with
			// OriginalPreis "12,99" stores 12.99; a null original never compares greater, so the
			// reference stays null.
			if( preisDezimal < originalPreisDezimal)
			{
				dbArtikelPreisliste.ReferenzPreis = originalPreisDezimal;
			}
			else
			{
				dbArtikelPreisliste.ReferenzPreis = null;
			}
			
			dbArtikelPreisliste.Anzahl = 1;

			if( dbArtikelPreisliste.Id == 0)
			{
                dbArtikelPreisliste.Id = connectionTools.Insert<ArtikelPreislisteR>(dbArtikelPreisliste).Value;
			}
			else
			{
				connectionTools.Update(dbArtikelPreisliste);
			}
		}
		#endregion VerknuepfeArtikelMitPreisListe
		
		#region VerknuepfeArtikelMitLager
		/// <summary>
		/// Same pattern as the price link, for stock: finds or creates the row for this article and
		/// warehouse, stamps it and stores the parsed stock.
		/// </summary>
		private void VerknuepfeArtikelMitLager( CsvArtikel csvArtikel, Artikel dbArtikel, long idLager, DateTime datenStand)
		{
			ArtikelLagerR dbArtikelLager = connectionTools.GetList<ArtikelLagerR>( new { id_artikel = dbArtikel.Id, id_lager = idLager}).FirstOrDefault();
				
			if( dbArtikelLager == null)
			{
				dbArtikelLager = new ArtikelLagerR{
					IdArtikel = dbArtikel.Id,
					IdLager = idLager
				};
			}

			dbArtikelLager.ImportKennung = Settings.ModulKennungOptionen;
			dbArtikelLager.ImportId = dbArtikel.Id.ToString() + "~" + idLager.ToString();
			dbArtikelLager.ImportStand = datenStand;
			
			decimal? bestand = HandleNummer( csvArtikel.Bestand);

			if( bestand == null)
			{
				// An empty stock value skips saving, so an existing row keeps its old stamp and is
				// removed by the next daily cleanup.
				return;
			}
				
			dbArtikelLager.Bestand = Convert.ToDecimal( bestand);

			if( dbArtikelLager.Id == 0)
			{
                dbArtikelLager.Id = connectionTools.Insert<ArtikelLagerR>(dbArtikelLager).Value;
			}
			else
			{
				connectionTools.Update(dbArtikelLager);
			}
		}
		#endregion VerknuepfeArtikelMitLager
		
		#region FuelleArtikel
		/// <summary>
		/// Maps one CSV row by header name onto CsvArtikel, keeping every value as a trimmed
		/// string; conversion to numbers, dates and flags happens in the import loop.
		/// </summary>
		private CsvArtikel FuelleArtikel( CsvReader csv)
		{
			CsvArtikel r = new CsvArtikel
			{
				Id = CsvTrim( csv.GetField( "IndexNr")),
				LieferantenNummer = CsvTrim( csv.GetField( "LieferantenNummer")),
				LieferantenName = CsvTrim( csv.GetField( "LieferantenName")),
				MarkeNr = CsvTrim( csv.GetField( "MarkeNr")),
				MarkeName = CsvTrim( csv.GetField( "MarkeName")),
				Gtin = CsvTrim( csv.GetField( "GTIN")),
				ArtikelNummer = CsvTrim( csv.GetField( "ArtikelNummer")),
				Bezeichnung = CsvTrim( csv.GetField( "Bezeichnung")),
				Bezeichnung2 = CsvTrim( csv.GetField( "Bezeichnung_2")),
				Zusatz = CsvTrim( csv.GetField( "ZusatzText")),
				GefahrenText = CsvTrim( csv.GetField( "GefahrenText")),
				RabattSperre = CsvTrim( csv.GetField( "RabattSperre")),
				BonusFaehig = CsvTrim( csv.GetField( "Bonusfaehig")),
				VerkaufsEinheit = CsvTrim( csv.GetField( "Verkaufseinheit")),
				Gewicht = CsvTrim( csv.GetField( "Gewicht")),
				Preis = CsvTrim( csv.GetField( "Preis")),
				OriginalPreis = CsvTrim( csv.GetField( "OriginalPreis")),
				StartSonderPreis = CsvTrim( csv.GetField( "StartDatumSonderPreis")),
				EndeSonderPreis = CsvTrim( csv.GetField( "EndDatumSonderPreis")),
				MwSt = CsvTrim( csv.GetField( "MwStSatz")),
				Gnp = CsvTrim( csv.GetField( "GNP")),
				Vk2 = CsvTrim( csv.GetField( "VK2")),
				Vk2Art = CsvTrim( csv.GetField( "VK2Art")),
				GpMenge = CsvTrim( csv.GetField( "GP_Menge")),
				GpBezug = CsvTrim( csv.GetField( "GP_Bezugsmenge")),
				GpEinheit = CsvTrim( csv.GetField( "GP_Einheit")),
				Info1 = CsvTrim( csv.GetField( "Infostelle_1")),
				Info2 = CsvTrim( csv.GetField( "Infostelle_2")),
				Info3 = CsvTrim( csv.GetField( "Infostelle_3")),
				Info4 = CsvTrim( csv.GetField( "Infostelle_4")),
				Info5 = CsvTrim( csv.GetField( "Infostelle_5")),
				IShopInfo1 = CsvTrim( csv.GetField( "iShopInfo1")),
				IShopInfo2 = CsvTrim( csv.GetField( "iShopInfo2")),
				IShopInfo3 = CsvTrim( csv.GetField( "iShopInfo3")),
				IShopInfo4 = CsvTrim( csv.GetField( "iShopInfo4")),
				IShopInfo5 = CsvTrim( csv.GetField( "iShopInfo5")),
				IShopInfo6 = CsvTrim( csv.GetField( "iShopInfo6")),
				IShopInfo7 = CsvTrim( csv.GetField( "iShopInfo7")),
				IShopInfo8 = CsvTrim( csv.GetField( "iShopInfo8")),
				IShopInfo9 = CsvTrim( csv.GetField( "iShopInfo9")),
				IShopInfo10 = CsvTrim( csv.GetField( "iShopInfo10")),
				Bestand = CsvTrim( csv.GetField( "LagerBestand")),
				AnfangsBestand = CsvTrim( csv.GetField( "AnfangsBestand")),
				MindestBestand = CsvTrim( csv.GetField( "MindestBestand")),
				Zugang = CsvTrim( csv.GetField( "Zugang")),
				Abgang = CsvTrim( csv.GetField( "Abgang")),
				BestellteMenge = CsvTrim( csv.GetField( "BestellteMenge")),
				VerpackungsEinheit = CsvTrim( csv.GetField( "Verpackungseinheit")),
				LetzterEinkauf = CsvTrim( csv.GetField( "LetzterEinkauf")),
				ErsterEinkauf = CsvTrim( csv.GetField( "ErsterEinkauf")),
				IWarengruppe = CsvTrim( csv.GetField( "InternetWarenGruppe")),
				ShowInShop = CsvTrim( csv.GetField( "ShowInIShop")),
				Warengruppe = CsvTrim( csv.GetField( "WarenGruppe")),
				WarengruppenName = CsvTrim( csv.GetField( "WarenGruppeName")),
            };

			return r;
		}
		#endregion FuelleArtikel

		#region CsvTrim
		/// <summary>
		/// Entfernt unerwünschte Zeichen aus dem String
		/// </summary>
		/// <param name="s">zu bearbeitende Strin</param>
		/// <returns>ggf bearbeiteter String</returns>
		private string CsvTrim( string s)
		{

			// Null becomes "", so later string checks need no null handling.
			if( s == null)
			{
				return "";
			}
			
			s = s.Trim();

			// Removes these five control characters, then trims again because the removal can
			// expose surrounding whitespace.
			s = s.Replace("\u0081", "");
            s = s.Replace("\u008D", "");
            s = s.Replace("\u008F", "");
            s = s.Replace("\u0090", "");
            s = s.Replace("\u009D", "");

			return s.Trim();
		}
		#endregion CsvTrim
		
		#region HandleNummer
		/// <summary>
		/// Konvertiert Nummern
		/// </summary>
		/// <param name="nr">im Nummernformat des Systems</param>
		/// <returns>im System bearbeitbarer decimal-Wert</returns>
		private decimal? HandleNummer( string nr)
		{
			// Blank input gives null, so callers pick their own default with ??; the German format
			// reads "1.234,50" as 1234.50, and unparseable text gives 0 rather than null.
			if( String.IsNullOrWhiteSpace( nr))
			{
				return null;
			}

            if( !Decimal.TryParse( nr, NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out var d))
            {
				d = 0;
            }

			return d;
		}
		#endregion HandleNummer
		#region HandleBool
		/// <summary>
		/// Konvertiert Verschiedene Wahrheitswerte
		/// </summary>
		/// <param name="wert">J oder 1 wird als 1 extrahiert. N oder 0 als 0</param>
		/// <returns>1 oder 0</returns>
		private int HandleBool( string wert)
		{
			// Case-insensitive, so "j" counts as 1; any value other than J or 1 gives 0.
			wert = wert.ToUpper();
			switch( wert)
			{
				case "J":
					return 1;
				case "N":
					return 0;
				case "1":
					return 1;
				case "0":
					return 0;
				default:
					return 0;
			}
		}
		#endregion HandleBool
		#region SpeichereLieferant
		/// <summary>
		/// Speicher Lieferant in der Datenbank
		/// </summary>
		/// <param name="csvArtikel">aktueller Artikel aus der csv-Datei</param>
		/// <param name="datenStand">aktuelles Datum</param>
		/// <returns>der gespeicherte Lieferant</returns>
		private Lieferant SpeichereLieferant( CsvArtikel csvArtikel, DateTime datenStand)
		{
			// Finds or creates the supplier of a row, refreshing its name and stamp. It also keeps
			// a brand for the supplier with import id "~#~" + number + "~#~" (e.g. ~#~123~#~);
			// that brand is saved first so its id can become HauptmarkeId.
			Lieferant r;

			// A cache hit returns without touching the database, so within one file a later row
			// with another name for the same supplier number changes nothing.
			if( LieferantenCache.TryGetValue( csvArtikel.LieferantenNummer, out r))
			{
				return r;
			}
			
			r = connectionTools.GetList<Lieferant>( new { import_kennung = Settings.ModulKennungOptionen, import_id = csvArtikel.LieferantenNummer}).FirstOrDefault();
			
			if( r == null)
			{
				r = new Lieferant();
			}
			
			r.ImportKennung = Settings.ModulKennungOptionen;
			r.ImportId = csvArtikel.LieferantenNummer;
			r.ImportStand = datenStand;
			r.Kennung = csvArtikel.LieferantenNummer;
			r.Name = csvArtikel.LieferantenName;
			r.Bemerkung = "Vom DorlaBex angelegter Lieferant";
			
			Marke m = connectionTools.GetList<Marke>( new { import_kennung = Settings.ModulKennungOptionen, import_id = "~#~" + csvArtikel.LieferantenNummer + "~#~"}).FirstOrDefault();

			if( m == null)
			{
				m = new Marke();
			}

			m.Bemerkung = "Vom DorlaBex angelegte Marke des Lieferanten " + csvArtikel.LieferantenName;
			m.ImportId = "~#~" + csvArtikel.LieferantenNummer + "~#~";
			m.ImportKennung = Settings.ModulKennungOptionen;
			m.ImportStand = datenStand;
			m.Name = csvArtikel.LieferantenName;
			
			if( m.Id == 0)
			{
				m.Id = connectionTools.Insert<Marke>(m).Value;
			}
			else
			{
				connectionTools.Update(m);
			}
			
			r.HauptmarkeId = m.Id;
			
			if( r.Id == 0)
			{
				r.Id = connectionTools.Insert<Lieferant>(r).Value;
			}
			else
			{
				connectionTools.Update(r);
			}

			// im Cache vermerken
			LieferantenCache[csvArtikel.LieferantenNummer] = r;
			
			return r;
		}
		#endregion SpeichereLieferant
		#region VerknuepfeArtikelMitLieferant
		/// <summary>
		/// Verknüpft einen Artikel mit einem Lieferanten
		/// </summary>
		/// <param name="csvArt">Ursprünglicher, eingelesener Artikel</param>
		/// <param name="dbArt">In der DB vorhandener Artikelsatz</param>
		/// <param name="dbLief">In der DB vorhandener Lieferantensatz</param>
		/// <param name="datenStand">aktueller Zeitstempel</param>
		private void VerknuepfeArtikelMitLieferant( CsvArtikel csvArt, Artikel dbArt, Lieferant dbLief, DateTime datenStand)
		{
			// Creates the link when it is missing. An existing link is restamped only when it
			// belongs to this import key, so links from other sources are left alone; the
			// supplier's article number is set only on creation.
			bool speichern = false;

			ArtikelLieferantR r = connectionTools.GetList<ArtikelLieferantR>( new { id_artikel = dbArt.Id, id_lieferant = dbLief.Id}).FirstOrDefault();
			   
			if( r == null)
            {
				r = new ArtikelLieferantR
                {
					ImportKennung = Settings.ModulKennungOptionen,
					ImportId = "" + dbArt.Id + "~" + dbLief.Id,
					ImportStand = datenStand,
					IdArtikel = dbArt.Id,
					IdLieferant = dbLief.Id,
					ArtikelNummerLieferant = csvArt.ArtikelNummer
				};
					   
				speichern = true;
				   
			}
			else
            {
				if( r.ImportKennung == Settings.ModulKennungOptionen)
                {
					speichern = true;
					r.ImportStand = datenStand;
                }
            }
			   
			if( speichern)
			{
				if( r.Id == 0)
				{
					r.Id = connectionTools.Insert<ArtikelLieferantR>(r).Value;
				}
				else
				{
					connectionTools.Update(r);
				}
			}
		}
		#endregion VerknuepfeArtikelMitLieferant
		
		#region HandleMarke
		/// <summary>
		/// Speicher Marke in der Datenbank
		/// </summary>
		/// <param name="csvArtikel">aktueller Artikel aus der csv-Datei</param>
		/// <param name="datenStand">aktuelles Datum</param>
		/// <returns>die gespeicherte Marke</returns>
		private long HandleMarke( CsvArtikel csvArtikel, DateTime datenStand)
		{
			// Same cache pattern as suppliers, but keyed by MarkeNr and returning only the brand
			// id.
			long r;
			
			if( MarkenCache.TryGetValue( csvArtikel.MarkeNr, out r))
			{
				return r;
			}
			
			Marke m = connectionTools.GetList<Marke>( new { import_kennung = Settings.ModulKennungOptionen, import_id = csvArtikel.MarkeNr}).FirstOrDefault();
			
			if( m == null)
			{
				m = new Marke();
			}
			
			m.ImportKennung = Settings.ModulKennungOptionen;
			m.ImportId = csvArtikel.MarkeNr;
			m.ImportStand = datenStand;
			m.Name = csvArtikel.MarkeName;
			m.Bemerkung = "Vom DorlaBex angelegte Marke";

			if( m.Id == 0)
			{
				m.Id = connectionTools.Insert<Marke>(m).Value;
			}
			else
			{
				connectionTools.Update(m);
			}
			
			// im Cache vermerken
			MarkenCache[csvArtikel.MarkeNr] = m.Id;
			
			return m.Id;
		}
		#endregion HandleMarke
		#region Log
		/// <summary>
		/// fügt einen Text dem Log/Fehler hinzu
		/// </summary>
		/// <param name="text">Text, welcher hinzugefügt wird</param>
		private void Log( string text)
        {
			// Each entry is followed by a blank line to separate the messages in the notice.
			LogMsg += text + "\n\n";
        }
        #endregion Log

        #region SendeLogWennNotwendig
		/// <summary>
		/// Sendet bei notwendigkeit Informationen an hinterlegte Personen
		/// </summary>
		private void SendeLogWennNotwendig()
        {
			// Sends nothing when no message was logged; otherwise all collected messages go out in
			// one notice and the buffer is emptied.
			if( string.IsNullOrWhiteSpace( LogMsg) == false)
            {
				Nachricht.SendeNachrichtAnGruppe(
					null, 
					"Connector für GARROLIN ShopControl3",
					Settings.EmpfaengerBenachrichtigungen,
					"Problem beim Import aufgetreten",
					"Beim Versuch, den Import auszuführen, sind folgende Probleme aufgetreten:\n\n" + LogMsg,
					true);

				lock( LogMsg)
                {
					LogMsg = "";
				}
			}
		}
        #endregion SendeLogWennNotwendig
	}
}
