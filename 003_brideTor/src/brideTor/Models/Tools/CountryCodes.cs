/*
 * Plain data holder with three settable string properties and no logic.
 */
namespace brideTor.Models.Tools
{
    internal class CountryCodes
    {
        public string ISO2 { get; set; }
        public string ISO3 { get; set; }
        public string Bezeichnung { get; set; }
    }
}
