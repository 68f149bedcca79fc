/*
 * Reads and writes monitoring settings as ints through brideTor.Option, converting stored text and
 * substituting a fixed value when conversion throws. The recipient setting goes further: any value
 * that converts but names a Gruppe without a name is replaced by the Id of new Gruppe("ad").
 */
using System;
using brideTor;

namespace CSVConnector.CCSettings
{
    internal class Monitoring
    {
        public static int EmpfaengerBenachrichtigungen
        {
            get
            {
                int erg;
                // Built before the try, so an exception from this constructor propagates out of
                // the getter instead of triggering the fallback.
                var keineur = new Gruppe("ad");

                var wert = brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".Empfaenger", "benachrichtigungen", "-1");
                try
                {
                    erg = Convert.ToInt32(wert);
                    // For example, the default "-1" parses to -1. If new Gruppe(-1).Name is null
                    // or blank, keineur.Id is returned instead.
                    if (string.IsNullOrWhiteSpace(new Gruppe(erg).Name))
                    {
                        erg = keineur.Id;
                    }
                }
                catch (Exception)
                {
                    // Reached for unparsable text and for any exception thrown by new Gruppe(erg).
                    erg = keineur.Id;
                }
                return erg;
            }

            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".Empfaenger", "benachrichtigungen", value.ToString()); }
        }

        public static int DatenAlterMinuten
        {
            get
            {
                int erg;
                // Default "7" and catch value 5 differ: a returned default gives 7, unparsable
                // text gives 5.
                var wert = brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".Monitoring.Daten", "alter_minuten", "7");
                try
                {
                    erg = Convert.ToInt32(wert);
                }
                catch (Exception)
                {
                    erg = 5;
                }
                return erg;
            }
            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".Monitoring.Daten", "alter_minuten", value.ToString()); }
        }


        public static int StartNachMinuten
        {
            get
            {
                int erg;
                // The same split applies here: default "15" gives 15, unparsable text gives 2.
                var wert = brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".Monitoring.Start", "nach_minuten", "15");
                try
                {
                    erg = Convert.ToInt32(wert);
                }
                catch (Exception)
                {
                    erg = 2;
                }
                return erg;
            }
            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".Monitoring.Start", "nach_minuten", value.ToString()); }
        }


        public static int MinArtikel
        {
            get
            {
                int erg;
                var wert = brideTor.Option.LeseOption(Allgemein.ModulKennungOptionen + ".Monitoring.Artikel", "min", "50");
                try
                {
                    erg = Convert.ToInt32(wert);
                }
                catch (Exception)
                {
                    erg = 50;
                }
                return erg;
            }
            set { brideTor.Option.SchreibeOption(Allgemein.ModulKennungOptionen + ".Monitoring.Artikel", "min", value.ToString()); }
        }
    }
}
