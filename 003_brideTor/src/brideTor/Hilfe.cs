namespace brideTor
{
    /// <summary>
    /// Angaben zum Online-Handbuch des laufenden Programms; werden beim Start gesetzt.
    /// </summary>
    public static class Hilfe
    {
        public static string Produkt { get; set; } = "zaltetix";
        public static string Handbuch { get; set; } = "admin";
        public static string Version { get; set; } = "";
    }
}
