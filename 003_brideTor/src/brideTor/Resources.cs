namespace brideTor.Resources
{
    /// <summary>
    /// Namensraum der Ressourcen der Bibliothek (von Models/Tools/Laender_Tools.cs eingebunden).
    /// </summary>
    public static class Ressourcen
    {
    }
}
