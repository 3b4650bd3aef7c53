/*
 * A component document with a material name, a 3D model size and a CAD hash kept off the table
 * columns; it refuses every checkout.
 */
namespace Dradetor
{
    [Internal.Table(EProfile.Component)]
    public class Component : Document
    {
        #region NamedProperty

        [Nom(Str.Material)]
        [Internal.Column(MaxLen = 64)]
        public string Material = "";

        [ModelSize, Internal.Column(ECol.Composite)]
        public Size3 Size3D;

        [Internal.Column(ECol.Skip)]
        public string CADHash
        {
            get => mCADHash;
            set => mCADHash = value;
        }

        #endregion

        public Guid GarnishID;

        /// <summary>
        /// Checkout is always refused. Any other transition is allowed only when the base Document
        /// also allows it.
        /// </summary>
        public override bool CanApplyTransition(TArgs args)
        {
            var can = true;
            if (args.TId == T.Checkout)
                can = false;
            return can && base.CanApplyTransition(args);
        }

        public override string ToString() => base.ToString();
        private string mCADHash;
    }
}
