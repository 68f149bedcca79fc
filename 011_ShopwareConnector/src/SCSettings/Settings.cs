/*
 * Exposes the module's configuration as static properties on the shared option store, with no
 * caching: every get reads and every set writes the option at once. All keys start with
 * "ShopwareConnector." plus the current module identifier, so several module instances keep
 * separate settings. Getters supply defaults for missing values, and several setters clamp input
 * before storing.
 */
namespace ShopwareConnector.SCSettings {
  using System;
  using brideTor;

  static class Settings {
    public static string ModulName => "zaltetix Connector für Shopware";

    /// <summary>
    /// Two-line menu label: fixed text, then the current shop URL.
    /// </summary>
    public static string MenueEintrag => "Shopware 5\n" + ShopURL;

    public static string ModulKennungOptionen => "ShopwareConnector." + AktModul.Kennung;
    public static string ShopURL {
      get => Option.LeseOption(ModulKennungOptionen + ".URL", "");

      set => Option.SchreibeOption(ModulKennungOptionen + ".URL", value);
    }

    /// <summary>
    /// Only the exact string "1" counts as initialised; any other stored value reads as false.
    /// </summary>
    public static bool IstInitialisiert {
      get {
        string val = Option.LeseOption(ModulKennungOptionen + ".Init", "0");
        return val == "1";
      }

      set {
        string val = value ? "1" : "0";
        Option.SchreibeOption(ModulKennungOptionen + ".Init", val);
      }

    }

    public static string Script_ArtikelExport {
      get => Option.LeseOption(ModulKennungOptionen + ".ArtikelExport.Skript", "");

      set => Option.SchreibeOption(ModulKennungOptionen + ".ArtikelExport.Skript", value);
    }

    /// <summary>
    /// User name and token are stored encoded by VerschluesselungBenutzer and decoded on every
    /// read.
    /// </summary>
    public static string BenutzerName {
      get => VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Shop.User", ""));

      set => Option.SchreibeOption(ModulKennungOptionen + ".Shop.User", VerschluesselungBenutzer.Codiere(value));
    }

    public static string Token {
      get => VerschluesselungBenutzer.Decodiere(Option.LeseOption(ModulKennungOptionen + ".Shop.Token", ""));

      set => Option.SchreibeOption(ModulKennungOptionen + ".Shop.Token", VerschluesselungBenutzer.Codiere(value));
    }


    /// <summary>
    /// The setter clamps to 1..10, so 0 is stored as 1 and 15 as 10; the getter converts the stored
    /// text as is, default 2.
    /// </summary>
    public static int AnzTasks {
      get => Convert.ToInt32(Option.LeseOption(ModulKennungOptionen + ".ArtikelSync.Tasks.Anzahl", "2"));
      set {
        if (value < 1) value = 1;
        if (value > 10) value = 10;
        Option.SchreibeOption(ModulKennungOptionen + ".ArtikelSync.Tasks.Anzahl", value.ToString());
      }
    }

    public static long LagerHaendler {
      get => Convert.ToInt64(Option.LeseOption(ModulKennungOptionen + ".Lager.Haendler", "0"));
      set => Option.SchreibeOption(ModulKennungOptionen + ".Lager.Haendler", value.ToString());
    }

    /// <summary>
    /// Returns the stored group id if it parses and that group has a non-blank name; otherwise,
    /// including when the value is not a number, it falls back to the id of group "ad", which is
    /// looked up on every read.
    /// </summary>
    public static int EmpfaengerBenachrichtigungen {
      get {
        int gruppeId;
        var gruppe_ad = new brideTor.Gruppe("ad");
        string gruppeIdStr = Option.LeseOption(ModulKennungOptionen + ".Empfaenger.Benachrichtigungen", "-1");
        try {
          gruppeId = Convert.ToInt32(gruppeIdStr);
          // teste ob es die Gruppe noch gibt, sonst Admin als Empfaenger
          if (string.IsNullOrWhiteSpace(new brideTor.Gruppe(gruppeId).Name)) {
            gruppeId = gruppe_ad.Id;
          }
        } catch {
          gruppeId = gruppe_ad.Id;
        }
        return gruppeId;
      }
      set => Option.SchreibeOption(ModulKennungOptionen + ".Empfaenger.Benachrichtigungen", value.ToString());
    }

    /// <summary>
    /// Missing or unparsable values read as 120; the setter raises values below 1 to 1 and sets no
    /// upper limit.
    /// </summary>
    public static int TimerExportArtikel {
      get {
        int timer;
        string weTimer = Option.LeseOption(ModulKennungOptionen + ".Timer.ExportArtikel", "120");
        try {
          timer = Convert.ToInt32(weTimer);
        } catch {
          timer = 120;
        }
        return timer;
      }
      set {
        if (value < 1) value = 1;
        Option.SchreibeOption(ModulKennungOptionen + ".Timer.ExportArtikel", value.ToString());
      }
    }

    /// <summary>
    /// Same rules as TimerExportArtikel with a default of 300.
    /// </summary>
    public static int TimerImportBestellungen {
      get {
        int timer;
        string weTimer = Option.LeseOption(ModulKennungOptionen + ".Timer.ImportBestellungen", "300");
        try {
          timer = Convert.ToInt32(weTimer);
        } catch {
          timer = 300;
        }
        return timer;
      }
      set {
        if (value < 1) value = 1;
        Option.SchreibeOption(ModulKennungOptionen + ".Timer.ImportBestellungen", value.ToString());
      }
    }
  }
}
