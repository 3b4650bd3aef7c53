namespace Flux {
    /// Temporary object used during sheet generation representing one (or more) copies of a
    /// Part plus other collections of Parts (layouts, boxes, etc.) that are nested into a sheet
    /// as rectangles.
    public class LayPart {
        public readonly Part Part;
        public readonly int Index; // the index of this Part in the unique collection of things being nested

        // These two are updated after Part X/Y dims are prescaled or deading takes place
        public int Quantity;
        public int ProcessingTime;

        public int LSTPartTypeIndex;    // value assigned by laser software config file, processed by LaserStatData class

        public LayPart(Part part, int index) {
            Part = part;
            Index = index;
            // Starts at one copy; Quantity is adjusted after prescaling or deading.
            Quantity = 1;
        }
    } // LayPart

    /// A simple object that holds an array of parts in a layout and the layout the parts belong to.
    public class LayPackage {
        public readonly Part[] Parts;
        public readonly Layout Lay;

        public LayPackage(Layout lay) {
            // Copies the layout's parts into an array when built, so later changes to the layout's
            // parts list are not reflected in Parts.
            Parts = lay.PartsOnLayout.ToArray();
            Lay = lay;
        }
        /// <summary>
        /// Parameterless constructor leaves both fields null; only reachable by reflection-based
        /// creation such as deserialization.
        /// </summary>
        private LayPackage() {
        }
    }
}
