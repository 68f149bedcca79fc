/*
 * Holds one shared lock object for the order-import worker.
 */
using System.Threading;

namespace IdealoConnector
{
    namespace ITools
    {
        static class Semaphore
        {
            public static object WorkerImportiereBestellungen = new object();
        }
    }
}
