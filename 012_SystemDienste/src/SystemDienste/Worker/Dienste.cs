namespace SystemDienste.Worker
{
    /// <summary>
    /// Startet die vier Systemdienste (ihre DispatcherTimer halten sie am Leben, solange die Systemdienste laufen)
    /// </summary>
    internal class Dienste
    {
        public ArtikelDienst ArtikelDienst { get; } = new ArtikelDienst();
        public BilderDienst BilderDienst { get; } = new BilderDienst();
        public BestellungenMarkierenDienst BestellungenMarkierenDienst { get; } = new BestellungenMarkierenDienst();
        public DBBereinigenDienst DBBereinigenDienst { get; } = new DBBereinigenDienst();
    }
}
