using Dapper;
using System;

namespace brideTor.Models.Std
{
	/// <summary>
	/// Verknüpfungstabelle Artikel : Lager
	/// </summary>
	[Table("artikel_lager_r", Schema = "std")]
	public class ArtikelLagerR
	{
		/// <summary>
		/// The backing fields exist so the setters can pass values through MaxStr. ImportStand is
		/// nullable, unlike the ReadOnly audit dates.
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
			// ImportKennung and ImportId are both limited to 50, matching their varchar(50)
			// columns.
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
			// Bestand below is decimal with six fractional digits in the column, so fractional
			// stock such as 2.5 fits.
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
		/// [bigint(20) unsigned], Ausschluss
		/// </summary>
		[Column("id_artikel")]
		public long IdArtikel { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned], Ausschluss
		/// </summary>
		[Column("id_lager")]
		public long IdLager { get; set; }

		/// <summary>
		/// 
		/// [decimal(18,6)]
		/// </summary>
		[Column("bestand")]
		public decimal Bestand { get; set; }

		#endregion Eigenschaften
	}


}
