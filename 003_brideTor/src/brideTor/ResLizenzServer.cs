namespace brideTor
{
    /// <summary>
    /// Antwort des Lizenz-Servers: {lizenz:{...}, status, check}
    /// </summary>
    public class ResLizenzServer
    {
        public LizenzDaten Lizenz { get; set; }
        public string Status { get; set; }
        public string Check { get; set; }
    }
}
