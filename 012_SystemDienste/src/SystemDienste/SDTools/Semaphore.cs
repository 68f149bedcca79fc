namespace SystemDienste.SDTools
{
    // Semaphoren, damit jeder Dienst nur einmal gleichzeitig läuft (und der Systemdienst nicht mitten in einem Lauf beendet wird)
    internal static class Semaphore
    {
        // Semaphoren
        public static object WorkerArtikel = new object();
        public static object WorkerBilder = new object();
        public static object WorkerBearbeitet = new object();
        public static object WorkerDB = new object();
    }
}
