using System.Collections.Generic;
using brideTor.Models.Std;

public class Script
{
  public void BerechnePreis(int zaehler, decimal anzahl, out decimal? preis, out decimal? referenzPreis, Artikel artikel)
  {
    // Diese Methode wird aufgerufen, um Preis und Referenzpreis zu berechnen.
    
    // - Der Einzelpreis des Artikels wird mit Preisliste 1 nachgeschaut.
    // - Der Rabatt wird abgezogen.
    
    decimal?  stdPreis  = Preis(1, anzahl);
    // Rabatt always returns 0 here, so preis equals the tier price until that method is changed.
    decimal   rabatt    = Rabatt(anzahl);
    // If no tier matches, stdPreis is null and the lifted subtraction makes preis null as well,
    // not minus the discount.
    preis               = stdPreis - rabatt;
    
    referenzPreis       = ReferenzPreis(1, anzahl);
  }
  
  //////////////////////////////////////////////////////////////////////
  // Die folgenden Methoden und Variablen sollten nicht verändert werden.
  // Aber es kann natürlich den eigenen Bedürfnissen angepasst werden.
  //////////////////////////////////////////////////////////////////////
  
  public string LogMsg { get; set; }
  
  // In diesem Wörterbuch stehen die Preise, als Decimalzahl mit Anzahl, Preislisten-ID
  public Dictionary<long, Dictionary<decimal, decimal?>> Preise { get; set; }

  // In diesem Wörterbuch stehen die Referenzpreise, als Decimalzahl mit Anzahl, Preislisten-ID
  public Dictionary<long, Dictionary<decimal, decimal?>> ReferenzPreise { get; set; }
  
  // In diesem Wörterbuch sind die Lagerbestände, bereits umgerechnet aus den Lagereinheiten in die Inventureinheiten.
  // Die Lager-ID kann im Skript mit der LagerBestand(long lagerID) Methode verwendet werden.
  public Dictionary<long, decimal?> Bestaende { get; set; }
  
  // In dieser Variable sind die gesamten offenen Bestellungen für diesen Artikel, bereits umgerechnet in die Inventureinheiten.
  // Im Skript wird sie über die Methode OffeneBestellungen verwendet.
  public decimal Bestellungen { get; set; }
  
  /// <summary>
  /// Each message is followed by a blank line; a null LogMsg simply starts empty.
  /// </summary>
  private void Log(string text) { LogMsg += text + "\n\n"; }

  private decimal? Preis(long preislistenId) { return Preis(preislistenId, 1); } 
  private decimal? Preis(long preislistenId, decimal anzahl) {
    decimal?                    preis = null;
    
    if (Preise.ContainsKey(preislistenId)) {
      foreach(var kvp in Preise[preislistenId]) {
        var menge = kvp.Key;
        var price = kvp.Value;
        
        // The last tier in enumeration order whose quantity is at most anzahl wins, so this
        // assumes the dictionary was filled in ascending quantity order; with tiers 1→10.00 and
        // 10→9.00, anzahl 12 gives 9.00.
        if (menge <= anzahl) { preis = price; }
      }
    }
    
    // Stays null when the price list is missing or anzahl is below the smallest tier quantity.
    return preis; 
  }
  
  private decimal? ReferenzPreis(long preislistenId) { return ReferenzPreis(preislistenId, 1); } 
  private decimal? ReferenzPreis(long preislistenId, decimal anzahl) {
    decimal?                    preis = null;
    
    if (ReferenzPreise.ContainsKey(preislistenId)) {
      foreach(var kvp in ReferenzPreise[preislistenId]) {
        var menge = kvp.Key;
        var price = kvp.Value;
        
        if (menge <= anzahl) { preis = price; }
      }
    }
    
    return preis;
  }
  
  private decimal Rabatt(decimal anzahl) { return 0; }
  
  /// <summary>
  /// An unknown warehouse ID yields null, not zero, because TryGetValue leaves the default in
  /// bestand.
  /// </summary>
  private decimal? LagerBestand(long lagerId) { decimal? bestand; Bestaende.TryGetValue(lagerId, out bestand); return bestand; }
  private decimal OffeneBestellungen () { return Bestellungen; }
  
}
