/*
 * Holds an order with its positions, billing and delivery addresses and payment-type id, and can
 * write the whole object as XML to a file.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using brideTor.Models.Std;
using Dapper;

namespace SelectlineConnector.Models
{
  public class ShopControl3Bestellung : MarktplatzBestellung
  {
    public List<MarktplatzBestellposition> bestellPositionen;

    [IgnoreSelect]
    public Adresse RechnungsAdresse { get; set; }

    [IgnoreSelect]
    public Adresse LieferAdresse { get; set; }

    [IgnoreSelect]
    public int IdZahlungsart { get; set; }

    public void Save(string FileName)
    {
      using (StreamWriter sw = new System.IO.StreamWriter(FileName))
      {
        // Serializing by the runtime type includes a subclass's members too; an existing file at
        // FileName is overwritten.
        XmlSerializer x = new XmlSerializer(this.GetType());
        x.Serialize(sw, this);
        sw.Flush();
      }
    }
  }
}
