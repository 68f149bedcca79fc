/*
 * Holds one internal constant string, the import identifier, for use within the assembly.
 */
namespace CSVConnector.CCTools
{
    internal static class Const
    {
        public const string IMPORTKENNUNG = "CSVConnector";
    }
}
