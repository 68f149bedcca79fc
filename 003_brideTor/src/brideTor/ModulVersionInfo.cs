namespace brideTor
{
    /// <summary>
    /// Eine Zeile der Versionsdatei des Download-Servers: "exe";"version";"url"
    /// </summary>
    public class ModulVersionInfo
    {
        public string ExeName { get; set; }
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
    }
}
