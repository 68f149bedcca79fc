using System;

namespace ShopwareConnector.SCTools
{
    /// <summary>
    /// Static lock objects, one per worker. Callers must lock the same instance to keep that
    /// worker's runs from overlapping.
    /// </summary>
    class Semaphore
    {
        /// <summary>
        /// Mutex zur Synchronisation: Thread Artikelexport
        /// </summary>
        public static readonly Object WorkerExportArtikel = new Object();

        /// <summary>
        /// Mutex zur Synchronisation: Thread ImportBestellungen
        /// </summary>
        public static readonly Object WorkerImportBestellungen = new Object();
    }
}
