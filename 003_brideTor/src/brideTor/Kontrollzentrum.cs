/*
 * Holds a control centre's registry subkey name and the text shown for it in the selection dialog.
 */
namespace brideTor {
    internal class Kontrollzentrum {
        public string Kennung { get; set; }
        public string Name { get; set; }
    }
}
