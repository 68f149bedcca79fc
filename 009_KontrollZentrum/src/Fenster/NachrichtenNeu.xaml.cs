/*
 * Pairs a user name with a numeric id for a list entry.
 */
using Npgsql;
using System.Windows;
using brideTor;

namespace KontrollZentrum.Fenster
{
  internal class BenutzerItem
  {
    public string BenutzerName { get; set; }
    public long Id { get; set; }
  }

}
