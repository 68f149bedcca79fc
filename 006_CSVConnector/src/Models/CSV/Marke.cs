/*
 * Holds one brand as string auto-properties: an import identifier, a name and ten FreiFeld slots;
 * it equals Lieferant without KennungMarke, nothing here parses or validates values, and unset
 * properties stay null.
 */
namespace CSVConnector.Models.CSV
{
    public class Marke
    {

        public string ImportKennung { get; set; }

        public string Name { get; set; }
        
        public string FreiFeld1 { get; set; }
        
        public string FreiFeld2 { get; set; }
        
        public string FreiFeld3 { get; set; }
        
        public string FreiFeld4 { get; set; }
        
        public string FreiFeld5 { get; set; }
        
        public string FreiFeld6 { get; set; }
        
        public string FreiFeld7 { get; set; }
        
        public string FreiFeld8 { get; set; }
        
        public string FreiFeld9 { get; set; }
        
        public string FreiFeld10 { get; set; }

    }
}
