using Dapper;
using System;

namespace brideTor.Models.Std
{
	/// <summary>
	/// Zuordnungstabelle für Marktplätze
	/// </summary>
	[Table("marktplaetze_matching", Schema = "mpm")]
	public class MarktplatzMatching
	{
		/// <summary>
		/// This table lives in schema mpm, unlike the std tables, and has no import key fields.
		/// </summary>
		private string typ;
		private string marktplatzId;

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
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("id_marktplatz")]
		public long IdMarktplatz { get; set; }

		/// <summary>
		/// 
		/// [varchar(20)]
		/// </summary>
		[Column("zaltetix_typ")]
		public string ZaltetixTyp
		{
			get => typ;
			// The backing field is named typ, not zaltetixTyp. The limit of 20 follows the
			// varchar(20) column.
			set => typ = value.MaxStr(20);
		}

		/// <summary>
		/// 
		/// [bigint(20) unsigned]
		/// </summary>
		[Column("zaltetix_id")]
		public long ZaltetixId { get; set; }

		/// <summary>
		/// Datum Zugehöriger Datensatz in zaltetix
		/// [datetime]
		/// </summary>
		[Column("zaltetix_stand")]
		public DateTime? ZaltetixStand { get; set; }

		/// <summary>
		/// 
		/// [varchar(200)], Pflicht
		/// </summary>
		[Column("marktplatz_id")]
		public string MarktplatzId
		{
			get => marktplatzId;
			// This is a string of up to 200 chars, distinct from the long IdMarktplatz above, so
			// keep the two apart when mapping. FehlerAm below is nullable with microsecond column
			// precision, and FehlerAnz is a plain int.
			set => marktplatzId = value.MaxStr(200);
		}

		/// <summary>
		/// 
		/// [int(1)]
		/// </summary>
		[Column("im_marktplatz")]
		public int ImMarktplatz { get; set; }

		/// <summary>
		/// 
		/// [text]
		/// </summary>
		[Column("zusatzinfo_1")]
		public string ZusatzInfo1 { get; set; }

		/// <summary>
		/// 
		/// [text]
		/// </summary>
		[Column("zusatzinfo_2")]
		public string ZusatzInfo2 { get; set; }

		/// <summary>
		/// 
		/// [text]
		/// </summary>
		[Column("zusatzinfo_3")]
		public string ZusatzInfo3 { get; set; }

		/// <summary>
		/// 
		/// [text]
		/// </summary>
		[Column("zusatzinfo_4")]
		public string ZusatzInfo4 { get; set; }

		/// <summary>
		/// 
		/// [text]
		/// </summary>
		[Column("zusatzinfo_5")]
		public string ZusatzInfo5 { get; set; }

		/// <summary>
		/// 
		/// [int(11)]
		/// </summary>
		[Column("fehler_anz")]
		public int FehlerAnz { get; set; }

		/// <summary>
		/// 
		/// [datetime(6)]
		/// </summary>
		[Column("fehler_am")]
		public DateTime? FehlerAm { get; set; }

		#endregion Eigenschaften
	}

	
}
