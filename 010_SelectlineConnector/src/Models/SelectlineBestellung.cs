namespace SelectlineConnector.Models
{
    /// <summary>
    /// Eine Marktplatz-Bestellung mit Adressen und Positionen für den Export nach SelectLine (und das Bestellungs-Skript).
    /// </summary>
    public class SelectlineBestellung : ShopControl3Bestellung
    {
    }
}
