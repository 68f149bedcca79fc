using System;
using brideTor;

namespace ShopwareConnector.SCSettings
{
  /// <summary>
  /// Every value lives in the option store under the prefix ModulKennungOptionen, so each module
  /// Kennung keeps its own settings, and each property access reads or writes the store again
  /// without caching.
  /// </summary>
  static class Settings
  {
    /// <summary>
    /// Gibt den angezeigten Namen des Moduls aus
    /// </summary>
    static public string ModulName => "zaltetix Connector für Shopware";

    /// <summary>
    /// Gibt den Eintrag im Chef-Menu zurück
    /// ist also ein 2-zeiler
    /// Zeichensatz [a-zA-Z\_\ \@] ist zugelässig
    /// </summary>
    static public string MenueEintrag => "Shopware 6\n" + ShopURL;
    #region Zugriff auf Options-Werte
    /// <summary>
    /// Der Haupt-Schluessel in der Optionstabelle des Moduls.
    /// </summary>
    static public string ModulKennungOptionen => "ShopwareConnector." +
                                                 AktModul.Kennung;
    /// <summary>
    /// Speichert die Shop-URL in der entsprechenden Option
    /// </summary>
    static public string ShopURL
    {
      // Yields an empty string when unset, which makes InitialisiereApp show the welcome and
      // connect dialogs.
      get => Option.LeseOption($"{ModulKennungOptionen}.URL", "");
      set => Option.SchreibeOption($"{ModulKennungOptionen}.URL", value);
    }
    /// <summary>
    /// Definiert/Gibt aus einer Option, ob das Modul initialisiert ist,
    /// was bedeutet, dass die grundlegenden Einstellungen gemacht sind
    /// </summary>
    static public bool IstInitialisiert
    {
      // Only the exact stored text "1" counts as initialised; any other value reads as false.
      get => (Option.LeseOption($"{ModulKennungOptionen}.Init", "0") == "1") ? true : false;

      set
      {
        string Wert = value ? "1" : "0";
        Option.SchreibeOption($"{ModulKennungOptionen}.Init", Wert);
      }
    }
    /// <summary>
    /// Gibt die C#-Skripte zurück, die vor dem Export eines
    /// Artikels ausgeführt werden sollen ...
    /// </summary>
    static public string Script_ArtikelExport
    {
      get
      {
        string skript = Option.LeseOption($"{ModulKennungOptionen}.ArtikelExport" +
                                          ".Skript", null);
        if (skript == null)
        {
          // The default is written back on first read, so this getter has a side effect and later
          // reads return the stored text.
          skript =
@"// Den Warnhinweis in die Beschreibung mit aufnehmen, damit er angezeigt werden kann.
if (!String.IsNullOrWhiteSpace(swArtikel.customFields.muv_y42_artikel_warnhinweis))
{
  swArtikel.description += ""<br><br>"" + swArtikel.customFields.muv_y42_artikel_warnhinweis;
}
";
          Option.SchreibeOption($"{ModulKennungOptionen}.ArtikelExport.Skript", skript);
        }
        return skript;
      }
      set
      {
        string alterSkript = Option.LeseOption($"{ModulKennungOptionen}.ArtikelExport" +
                                               ".Skript", null);
        Option.SchreibeOption($"{ModulKennungOptionen}.ArtikelExport.Skript", value);

        // Wenn das Skript geändert wurde, alles neu übertragen
        if (alterSkript != value)
        {
          // A changed script means every article must be sent again; writing the same text does
          // not trigger this.
          SCTools.Tools.AlleDatenNeuUebertragen();
        }
      }
    }
    /// <summary>
    /// Setzt und liefert die ClientId des Shopware-Shops.
    /// </summary>
    static public string ClientId
    {
      // The option holds the encoded value, so read and write must both go through
      // VerschluesselungBenutzer.
      get => VerschluesselungBenutzer.Decodiere(Option.LeseOption($"{ModulKennungOptionen}.Shop.ClientId", ""));
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Shop.ClientId", VerschluesselungBenutzer.Codiere(value));

    }
    /// <summary>
    /// Setzt und liefert den ClientSecret des Shopware-Shops.
    /// </summary>
    static public string ClientSecret
    {
      get => VerschluesselungBenutzer.Decodiere(Option.LeseOption($"{ModulKennungOptionen}.Shop.ClientSecret", ""));
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Shop.ClientSecret", VerschluesselungBenutzer.Codiere(value));
    }
    /// <summary>
    /// Gibt die zu verwendete Anzahl von Tasks
    /// an die uns mit Daten befüllen ...
    /// Default = 2
    /// </summary>
    static public int AnzTasks
    {
      // The getter does not clamp and Convert.ToInt32 throws on non-numeric text.
      get => Convert.ToInt32(Option.LeseOption($"{ModulKennungOptionen}.ArtikelSync.Tasks.Anzahl", "2"));

      set
      {
        // Clamps to 1..10, e.g. 0 becomes 1 and 15 becomes 10.
        if (value < 1) value = 1;
        if (value > 10) value = 10;

        Option.SchreibeOption($"{ModulKennungOptionen}.ArtikelSync.Tasks.Anzahl", value.ToString());
      }
    }
    /// <summary>
    /// Liefert und setzt den zu verwendenden Händler zur Lagerverwaltung.
    /// </summary>
    static public Int64 LagerHaendler
    {
      // Convert.ToInt64 throws if the stored text is not numeric.
      get => Convert.ToInt64(Option.LeseOption($"{ModulKennungOptionen}.Lager.Haendler", "0"));
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Lager.Haendler", value.ToString());
    }
    /// <summary>
    /// Liefert [ShopwareConnector].[Empfänger].[Benachrichtigungen]
    /// zurück, also die Gruppe an die die Benachrichtigungen geschickt werden.
    /// </summary>
    static public int EmpfaengerBenachrichtigungen
    {
      get
      {
        int Ergebnis;
        Gruppe adminGruppe = new Gruppe("ad");

        string empfGruppe = Option.LeseOption($"{ModulKennungOptionen}.Empfaenger" +
                                              ".Benachrichtigungen", "-1");
        try
        {
          Ergebnis = Convert.ToInt32(empfGruppe);
          // A numeric id whose group has no name falls back to the admin group, as does text that
          // fails to parse.
          if (String.IsNullOrWhiteSpace(new Gruppe(Ergebnis).Name))
          {
            Ergebnis = adminGruppe.Id;
          }
        }
        catch
        {
          Ergebnis = adminGruppe.Id;
        }
        return Ergebnis;
      }
      set => Option.SchreibeOption($"{ModulKennungOptionen}.Empfaenger" +
                                   ".Benachrichtigungen", value.ToString());
    }
    #region Timer für Aktualisierungen
    /// <summary>
    /// Setter und Getter für den Timer zum Aktualisieren der Artikel - 
    /// muss in Sekunden angegeben werden.
    /// </summary>
    public static int TimerExportArtikel
    {
      get
      {
        int Intervall;
        string sIntervall = Option.LeseOption($"{ModulKennungOptionen}.Timer.ExportArtikel", "120");
        try
        {
          // Non-numeric text falls back to 120 seconds, but stored values below 1 are returned
          // unchanged.
          Intervall = Convert.ToInt32(sIntervall);
        }
        catch { Intervall = 120; }

        return Intervall;
      }
      set
      {
        // Values of 1 or less are stored as 1 second.
        if (value <= 1) value = 1;
        Option.SchreibeOption($"{ModulKennungOptionen}.Timer.ExportArtikel",
                              value.ToString());
      }
    }
    /// <summary>
    /// Setter und Getter für den Timer zum Aktualisieren der Bestellungen - 
    /// muss in Sekunden angegeben werden.
    /// </summary>
    public static int TimerImportBestellungen
    {
      get
      {
        int Intervall;
        string sIntervall = Option.LeseOption($"{ModulKennungOptionen}.Timer.ImportBestellungen", "300");
        try
        {
          // Non-numeric text falls back to 300 seconds.
          Intervall = Convert.ToInt32(sIntervall);
        }
        catch { Intervall = 300; }
        return Intervall;
      }
      set
      {
        if (value <= 1) value = 1;
        Option.SchreibeOption($"{ModulKennungOptionen}.Timer.ImportBestellungen", value.ToString());
      }
    }

    #endregion
    #endregion
  }

}
