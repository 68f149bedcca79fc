/*
 * Holds fixed exchange directory paths and the article limit of each licence tier, which the main
 * dialog shows in its title.
 */
namespace DorlaBex.BCTools
{
    // Konstanten
    internal static class Const
    {
        // Verzeichnisse
        public const string IMPORTDIR = @"c:\shoptmp\export\";
        public const string EXPORTDIR = @"c:\shoptmp\import\";
    
        // Lizenstufen
        public const int MAX_ARTIKEL_UNTRALIGHT = 1000;
        /// <summary>
        /// The dialog maps Lizenz.Edition 100 through 500 to these limits in order; any other
        /// edition value puts no tier name or limit in the title.
        /// </summary>
        public const int MAX_ARTIKEL_LIGHT = 5000;
        public const int MAX_ARTIKEL_STANDARD = 25000;
        public const int MAX_ARTIKEL_PROFESSIONAL = 100000;
        public const int MAX_ARTIKEL_ENTERPRISE = 250000;
    }
}
