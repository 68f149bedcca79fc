/*
 * Holds one shared static object, WorkerImport, usable as a common lock target.
 */
namespace CSVConnector.CCTools
{
    internal static class Semaphore
    {
        public static object WorkerImport = new object();

    }
}
