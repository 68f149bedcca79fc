/*
 * Holds two shared static objects, one named for the article export worker and one for the order
 * import worker.
 */
namespace GenerischerConnectorFuerShops.BrateBex
{
    internal static class Semaphore
    {
        public static object WorkerExportArtikel = new object();
        public static object WorkerImportBestellungen = new object();
    }
}
