/*
 * Holds one static, shared object instance, WorkerImportBestand, for use across the module.
 */
namespace RalvaVik.WELRAVIOTools
{
    internal static class Semaphore
    {
        public static object WorkerImportBestand = new object();
    }
}
