using Dapper;
using System;
using System.Security.Cryptography;

namespace brideTor.Models.Std
{
	[Table("preislisten", Schema = "std")]
	public class Preisliste
	{
		/// <summary>
		/// Instances created in code start with IstBrutto 1 and a Script that sets preis and
		/// referenzPreis to null, unless these are overwritten.
		/// </summary>
		private string importKennung;
		private string importId;
		private string checkSystemdienst;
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
			// CheckDaten is computed on each read from the fields hashed in MD5Daten. IgnoreSelect
			// means it is never loaded from check_daten.
			get => MD5Daten();
		}

		/// <summary>
		/// GoDB-interne Kennung für die Relevanz der Datensätze für den GoDB-Systemdienst
		/// [varchar(32)]
		/// </summary>
		[Column("check_systemdienst")]
		public string CheckSystemdienst
		{
			get => checkSystemdienst;
			set => checkSystemdienst = value.MaxStr(32);
		}

		/// <summary>
		/// 
		/// [varchar(200)], Pflicht
		/// </summary>
		[Column("name")]
		public string Name
		{
			get => name;
			set => name = value.MaxStr(200);
		}

		/// <summary>
		/// 
		/// [text]
		/// </summary>
		[Column("bemerkung")]
		public string Bemerkung { get; set; }

		/// <summary>
		/// 
		/// [int(1)]
		/// </summary>
		[Column("hat_automatik")]
		public int HatAutomatik { get; set; }

		private string MD5Daten()
		{
			// Unlike Lager, IstBrutto is hashed too. For example, Name "P", Bemerkung null,
			// HatAutomatik 0, the default Script and IstBrutto 1 give "P||0|" plus the script text
			// plus "|1".
			return brideTor.Tools.CreateMD5(Name + "|" + Bemerkung + "|" + HatAutomatik.ToString() + "|" + Script + "|" + IstBrutto.ToString());
		}

		/// <summary>
		/// 
		/// [text]
		/// </summary>
		[Column("script")]
		public string Script { get; set; } = "preis = null;\nreferenzPreis = null;";

		/// <summary>
		/// Grundannahme: alle Preislisten sind inklusive Steuer
		/// [int(1)], Pflicht
		/// </summary>
		[Column("ist_brutto")]
		public int IstBrutto { get; set; } = 1;

		#endregion Eigenschaften
	}


}
