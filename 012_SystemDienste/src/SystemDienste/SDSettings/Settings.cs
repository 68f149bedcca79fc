namespace SystemDienste.SDSettings
{
    // Einstellungen der Systemdienste
    internal static class Settings
    {
        public static string ModulName => "zaltetix Systemdienste";

        // Die Systemdienste haben keinen Menüeintrag im Kontrollzentrum
        public static string MenueEintrag => "";
    }
}
