using Dapper;
using System;

namespace brideTor.Models.Std
{
	/// <summary>
	/// Verknüpfungstabelle Artikel : Preislisten
	/// </summary>
	[Table("artikel_preislisten_r", Schema = "std")]
	public class ArtikelPreislisteR
	{
		/// <summary>
		/// Preis and ReferenzPreis are nullable, so a row can exist without a price. Anzahl is
		/// required and not nullable.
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
			// The import fields share the 50 limit of their varchar(50) columns. Preis keeps four
			// decimals in the column, while Anzahl keeps only two.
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
		/// [bigint(20) unsigned], Pflicht
		/// </summary>
		[Column("id_artikel")]
		public long IdArtikel { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned], Ausschluss
		/// </summary>
		[Column("id_preisliste")]
		public long IdPreisliste { get; set; }

		/// <summary>
		/// Finaler Preis
		/// [decimal(20,4)]
		/// </summary>
		[Column("preis")]
		public decimal? Preis { get; set; }

		/// <summary>
		/// Preis vor Promotion oder bei einer PDM
		/// [decimal(20,4)]
		/// </summary>
		[Column("referenzpreis")]
		public decimal? ReferenzPreis { get; set; }

		/// <summary>
		/// VPE
		/// [decimal(18,2)], Pflicht
		/// </summary>
		[Column("anzahl")]
		public decimal Anzahl { get; set; }

		#endregion Eigenschaften
	}


}
