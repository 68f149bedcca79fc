using Dapper;
using System;

namespace brideTor.Models.Std
{
	/// <summary>
	/// Lieferanten/Herstellerverwaltung
	/// </summary>
	[Table("lieferanten", Schema = "std")]
	public class Lieferant
	{
		/// <summary>
		/// Unlike Lager and Preisliste, suppliers carry no CheckDaten hash. Kennung is a separate
		/// varchar(50) field next to the import keys.
		/// </summary>
		private string importKennung;
		private string importId;
		private string kennung;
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
		/// 
		/// [varchar(50)]
		/// </summary>
		[Column("kennung")]
		public string Kennung
		{
			get => kennung;
			set => kennung = value.MaxStr(50);
		}

		/// <summary>
		/// 
		/// [varchar(200)], Pflicht
		/// </summary>
		[Column("name")]
		public string Name
		{
			get => name;
			// Name is required and limited to 200. HauptmarkeId below is nullable, so a supplier
			// may have no main brand.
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
		/// [bigint(20) unsigned], Ausschluss
		/// </summary>
		[Column("hauptmarke_id")]
		public long? HauptmarkeId { get; set; }

		#endregion Eigenschaften
	}

	
}
