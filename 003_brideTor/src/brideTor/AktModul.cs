using System;
using System.Reflection;

namespace brideTor
{
    /// <summary>
    /// Identifies the running module by an id and a text key.
    /// </summary>
    public class AktModul
    {
        /// <summary>
        /// Empty means not yet looked up; a found non-empty value is then served from here for the
        /// rest of the process.
        /// </summary>
        private static string _cacheKennung = "";

        /// <summary>
        /// Not cached: every read goes to Timer.Ping.
        /// </summary>
        public static int Id
        {
            get
            {
                return ErmittleModulId();
            }
        }

        public static string Kennung
        {
            get
            {
                return ModulKennung();
            }
        }

        private static string ModulKennung()
        {
            if (_cacheKennung == "")
            {
                // KENNUNG des Moduls ermitteln / ableiten
                String path = new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath;
                // Stored per computer under the entry assembly's local path, so each installed exe
                // has its own key.
                _cacheKennung = Option.LeseOption("zaltetixSystem.ModulKennung", 0, AktComputer.Id, path, "");

                // If nothing is stored and the id is still 0, nothing is written and the next read
                // queries the database again.
                if (_cacheKennung == "" && Id != 0)
                {
                    // Modul ID im Cache ablegen, fuer die kommenden male
                    Option.SchreibeOption("zaltetixSystem.ModulKennung", 0, AktComputer.Id, path, Id.ToString());
                    _cacheKennung = Id.ToString();
                }
            }
            return _cacheKennung;
        }

        private static int ErmittleModulId()
        {
            // Verwendung des PING als Modul Benutzer DatensatzId ist eine absolute Notloesung und sollte NICHT verwendet werden.
            return Timer.Ping.DatensatzId;
        }
    }
}
