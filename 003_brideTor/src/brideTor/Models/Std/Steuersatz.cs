using Dapper;
using System;

namespace brideTor.Models.Std
{
	/// <summary>
	/// Steuersaetze im System
	/// </summary>
	[Table("steuersaetze", Schema = "std")]
	public class Steuersatz
	{
		/// <summary>
		/// ErstelltAm and GeaendertAm are marked required here but are still ReadOnly, so they are
		/// not written from this class. Kennung is an int, unlike the string Kennung in Lieferant.
		/// </summary>
		private string importKennung;
		private string importId;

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
		/// [datetime], Pflicht
		/// </summary>
		[Column("erstellt_am")]
		[ReadOnly(true)]
		public DateTime ErstelltAm { get; set; }

		/// <summary>
		/// Datum der letzten Änderung
		/// [datetime], Pflicht
		/// </summary>
		[Column("geaendert_am")]
		[ReadOnly(true)]
		public DateTime GeaendertAm { get; set; }

		/// <summary>
		/// Externer Importschluessel Typ, z.B. BMECat
		/// [varchar(50)]
		/// </summary>
		[Column("import_kennung")]
		public string ImportKennung
		{
			get => importKennung;
			set => importKennung = value.MaxStr(50);
		}

		/// <summary>
		/// Externer Importschluessel Wert, z.B. ProductSupplierID
		/// [varchar(50)]
		/// </summary>
		[Column("import_id")]
		public string ImportId
		{
			get => importId;
			// Satz is a percentage with two decimals according to its summary, for example 19.00
			// rather than 0.19.
			set => importId = value.MaxStr(50);
		}

		/// <summary>
		/// Zeitstempel des letzten Imports
		/// [datetime]
		/// </summary>
		[Column("import_stand")]
		public DateTime? ImportStand { get; set; }

		/// <summary>
		/// Steuersatz Kennung
		/// [int(11)], Pflicht
		/// </summary>
		[Column("kennung")]
		public int Kennung { get; set; }

		/// <summary>
		/// Gueltig ab Datum
		/// [datetime], Pflicht
		/// </summary>
		[Column("gueltig_ab")]
		public DateTime GueltigAb { get; set; }

		/// <summary>
		/// Steuer Prozentsatz
		/// [decimal(18,2)], Pflicht
		/// </summary>
		[Column("steuersatz")]
		public decimal Satz { get; set; }

		#endregion Eigenschaften
	}

	
}
