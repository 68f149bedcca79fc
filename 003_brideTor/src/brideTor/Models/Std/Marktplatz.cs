using Dapper;
using System;

namespace brideTor.Models.Std
{
	[Table("marktplaetze", Schema = "std")]
	public class Marktplatz
	{
		/// <summary>
		/// Up to five price lists and five warehouses are held as fixed, numbered label and id
		/// pairs. Adding a sixth needs new properties here and in MD5Daten.
		/// </summary>
		private string importKennung;
		private string importId;
		private string checkConnector;
		private string name;

		#region Eigenschaften

		/// <summary>
		/// Primärschlüssel
		/// [bigint(20) unsigned], Pflicht
		/// </summary>
		[Column("id")]
		[Key()]
		public long Id { get; set; }

		/// <summary>
		/// Erstellungsdatum
		/// [datetime]
		/// </summary>
		[Column("erstellt_am")]
		[ReadOnly(true)]
		public DateTime ErstelltAm { get; set; }

		/// <summary>
		/// Datum der letzten Änderung
		/// [datetime]
		/// </summary>
		[Column("geaendert_am")]
		[ReadOnly(true)]
		public DateTime GeaendertAm { get; set; }

		/// <summary>
		/// Externer Importschlüssel Typ, z.B. BMECat
		/// [varchar(50)]
		/// </summary>
		[Column("import_kennung")]
		public string ImportKennung
		{
			get => importKennung;
			set => importKennung = value.MaxStr(50);
		}

		/// <summary>
		/// Externer Importschlüssel Wert, z.B. ProductSupplierID
		/// [varchar(50)]
		/// </summary>
		[Column("import_id")]
		public string ImportId
		{
			get => importId;
			set => importId = value.MaxStr(50);
		}

		/// <summary>
		/// Zeitstempel des letzten Imports
		/// [datetime]
		/// </summary>
		[Column("import_stand")]
		public DateTime? ImportStand { get; set; }

		/// <summary>
		/// GoDB-interne Kennung für die Relevanz der Datensätze für den GoDB-Systemdienst.
		/// [varchar(32)]
		/// </summary>
		[Column("check_daten")]
		[IgnoreSelect()]
		public string CheckDaten
		{
			// The hash is recomputed on every read. IgnoreSelect keeps check_daten out of SELECTs,
			// so a stored value is never loaded here.
			get => MD5Daten();
		}

		/// <summary>
		/// GoDB-interne Kennung für den GoDB-Connector (Anbindung). Wird manuell gefüllt
		/// [varchar(32)]
		/// </summary>
		[Column("check_connector")]
		public string CheckConnector
		{
			get => checkConnector;
			// CheckConnector is filled manually and is not part of the hash built in MD5Daten.
			set => checkConnector = value.MaxStr(32);
		}

		/// <summary>
		/// 
		/// [varchar(200)], Pflicht
		/// </summary>
		[Column("name")]
		public string Name
		{
			get => name;
			// Name and Bemerkung feed the hash, so a change to either alters CheckDaten.
			set => name = value.MaxStr(200);
		}

		/// <summary>
		/// 
		/// [text]
		/// </summary>
		[Column("bemerkung")]
		public string Bemerkung { get; set; }

		/// <summary>
		/// Bitte zusätzliche Infos bekanntgeben, wenn der Datensatz bearbeitet wird, z.B. API-Secret (auch im Datensatz wird bis auf Weiteres später alles hinterlegt)
		/// [text], Pflicht
		/// </summary>
		[Column("edit_info")]
		public string InfoBeimBearbeiten { get; set; }

		/// <summary>
		/// 
		/// [varchar(200)]
		/// </summary>
		[Column("preisliste_bezeichnung")]
		public string PreislisteBezeichnung { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("preisliste_id")]
		public long PreislisteId { get; set; }

		/// <summary>
		/// 
		/// [varchar(200)]
		/// </summary>
		[Column("preisliste_2_bezeichnung")]
		public string Preisliste2Bezeichnung { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("preisliste_2_id")]
		public long Preisliste2Id { get; set; }

		/// <summary>
		/// 
		/// [varchar(200)]
		/// </summary>
		[Column("preisliste_3_bezeichnung")]
		public string Preisliste3Bezeichnung { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("preisliste_3_id")]
		public long Preisliste3Id { get; set; }

		/// <summary>
		/// 
		/// [varchar(200)]
		/// </summary>
		[Column("preisliste_4_bezeichnung")]
		public string Preisliste4Bezeichnung { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("preisliste_4_id")]
		public long Preisliste4Id { get; set; }

		/// <summary>
		/// 
		/// [varchar(200)]
		/// </summary>
		[Column("preisliste_5_bezeichnung")]
		public string Preisliste5Bezeichnung { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("preisliste_5_id")]
		public long Preisliste5Id { get; set; }

		/// <summary>
		/// 
		/// [varchar(200)]
		/// </summary>
		[Column("lager_bezeichnung")]
		public string LagerBezeichnung { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("lager_id")]
		public long LagerId { get; set; }

		/// <summary>
		/// 
		/// [varchar(200)]
		/// </summary>
		[Column("lager_2_bezeichnung")]
		public string Lager2Bezeichnung { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("lager_2_id")]
		public long Lager2Id { get; set; }

		/// <summary>
		/// 
		/// [varchar(200)]
		/// </summary>
		[Column("lager_3_bezeichnung")]
		public string Lager3Bezeichnung { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("lager_3_id")]
		public long Lager3Id { get; set; }

		/// <summary>
		/// 
		/// [varchar(200)]
		/// </summary>
		[Column("lager_4_bezeichnung")]
		public string Lager4Bezeichnung { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("lager_4_id")]
		public long Lager4Id { get; set; }

		/// <summary>
		/// 
		/// [varchar(200)]
		/// </summary>
		[Column("lager_5_bezeichnung")]
		public string Lager5Bezeichnung { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("lager_5_id")]
		public long Lager5Id { get; set; }

		/// <summary>
		/// Für die Kategoriezuordnung aus den entsprechenden Tabellen (torronex ID::Karegoriename, ...)
		/// [text]
		/// </summary>
		[Column("script_kategorien")]
		public string ScriptKategorien { get; set; }

		#endregion Eigenschaften

		private string MD5Daten()
		{
			// The hash covers Name, Bemerkung, the ten ids and ScriptKategorien, but not the
			// Bezeichnung labels, InfoBeimBearbeiten or import fields, so renaming a label leaves
			// CheckDaten unchanged. For example, Name "M", Bemerkung "B", PreislisteId 7, all
			// other ids 0 and ScriptKategorien null give the input "M|B|7|0|0|0|0|0|0|0|0|0|".
			return brideTor.Tools.CreateMD5(Name + "|" + Bemerkung + "|" + PreislisteId.ToString() + "|" + Preisliste2Id.ToString() + "|" + Preisliste3Id.ToString() + "|" + Preisliste4Id.ToString() + "|" + Preisliste5Id.ToString() + "|" + LagerId.ToString() + "|" + Lager2Id.ToString() + "|" + Lager3Id.ToString() + "|" + Lager4Id.ToString() + "|" + Lager5Id.ToString() + "|" + ScriptKategorien);
		}


	}
}
