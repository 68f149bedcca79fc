namespace SelectlineConnector.SCTools
{
    // Semaphoren um fehlerhaften Import zu verhindern
    internal static class Semaphore
    {
        // Semaphoren
        public static object WorkerImportArtikel = new object();
        /// <summary>
        /// Lock objects for the two workers, so an import or an export never runs twice at once.
        /// </summary>
        public static object WorkerExportBestellungen = new object();
    }
}
