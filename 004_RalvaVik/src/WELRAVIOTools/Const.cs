using Npgsql;
using brideTor;
using brideTor.Models.Std;

namespace RalvaVik.WELRAVIOTools
{
    /// <summary>
    /// Fixed import tag used to filter this connector's rows, e.g. in artikel_lager_r.
    /// </summary>
    internal static class Const
    {
        /// <summary>
        /// Fester String für alle Imports eines Connectors
        /// </summary>
        public const string IMPORTKENNUNG = "RalvaVik";
    }
}
