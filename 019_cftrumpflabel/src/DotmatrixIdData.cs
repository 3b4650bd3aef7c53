/*
 * Pairs a numeric dot-matrix ID with the pdg file path later resolved for it.
 */
using System.Windows.Forms;



namespace cftrumpflabel {
    class DotmatrixIdData {
        public int Id { get; set; }
        public string FilePath { get; set; }
    }
}
