using Dapper;
using System;

namespace brideTor.Models.Std
{
	/// <summary>
	/// Maps std.artikel_bilder through the Dapper attributes. ErstelltAm and GeaendertAm carry
	/// ReadOnly, so values set on them are not written on insert or update.
	/// </summary>
	[Table("artikel_bilder", Schema = "std")]
	public class ArtikelBild
	{
		private string dateipfad;
		private string dateiCheckSumme;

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
		/// [int(1)]
		/// </summary>
		[Column("bearbeitet")]
		public int Bearbeitet { get; set; }

		/// <summary>
		/// 
		/// [bigint(20) unsigned], Pflicht
		/// </summary>
		[Column("id_artikel")]
		public long IdArtikel { get; set; }

		/// <summary>
		/// Pfad kann auch eine URL sein
		/// [varchar(250)], Pflicht
		/// </summary>
		[Column("datei_pfad")]
		public string DateiPfad
		{
			get => dateipfad;
			// Keep the MaxStr limit equal to the varchar(250) column width. The path may also be a
			// URL.
			set => dateipfad = value.MaxStr(250);
		}

		/// <summary>
		/// Dateidatum, Datum der letzten Dateiänderung
		/// [datetime], Pflicht
		/// </summary>
		[Column("datei_datum")]
		public DateTime DateiDatum { get; set; }

		/// <summary>
		/// Dateigröße in Bytes
		/// [bigint(20) unsigned], Pflicht
		/// </summary>
		[Column("datei_groesse")]
		public long DateiGroesse { get; set; }

		/// <summary>
		/// 
		/// [varchar(32)]
		/// </summary>
		[Column("datei_checksumme")]
		public string DateiCheckSumme
		{
			get => dateiCheckSumme;
			// The limit of 32 mirrors the varchar(32) column, so change both together.
			set => dateiCheckSumme = value.MaxStr(32);
		}

		#endregion Eigenschaften
	}

	
}
