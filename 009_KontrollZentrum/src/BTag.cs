using System;

namespace KontrollZentrum
{
	/// <summary>
	/// Angaben eines Modul-Buttons im Startmenü (Button.Tag), aus seiner Zeile in y42.module
	/// </summary>
	internal class BTag
	{
		public DateTime LetzterPing { get; set; }
		public string Exe { get; set; }
		public string Pfad { get; set; }
		public bool Connector { get; set; }
	}
}
