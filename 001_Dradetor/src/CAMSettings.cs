/*
 * Declares settings groups that all sit on a caller-supplied site. CAMSettings reads and writes
 * its values through the inherited Get and Set. MaterialSettings and MachineSettings hold no
 * values and only hand out groups built on their own site.
 */
namespace Dradetor
{
    public class CAMSettings : Sheaf
    {
        public CAMSettings( ISheafSite site ) : base( site ) { }

        [ GroupNom( Str.CAMSettings )]
        [ Length ]
        public double BridgeGap
        {
            get  => Get< double >();
            set => Set< double >( value ); 
        }
        [ Length ]
        public Margin2 SheetMargin
        {
            get => Get< Margin2 >();
            set => Set< Margin2 >( value );
        }

        [ YesNo ]
        public bool NoSheetSlice
        {
            get => Get< bool >(); 
            set => Set< bool >( value );
        }

        [ Skip ]
        public float[] SheetClamps
        {
            get => Get< float[] >(); 
            set => Set< float[] >( value ) ;
        }
        [ Skip ]
        public int MachineID
        {
            get => Get< int >();
            set => Set< int >( value );
        }
    }

    public class MaterialSettings : Sheaf
    {
        public MaterialSettings( ISheafSite site ) : base( site ) { }

        /// <summary>
        /// Each access builds a new group on the same Site. Application uses the ISheafSite
        /// constructor, so its SSite is null and its licensed groups may come back null.
        /// </summary>
        public CAMSettings CAM => new( Site );
        
        public DradetorSettings Application => new( Site );
    }

    public class MachineSettings : Sheaf
    {
        public MachineSettings( ISheafSite site ) : base( site ) { }

        /// <summary>
        /// Reuses the cut and bend groups on this site, without the licence checks that
        /// DradetorSettings applies.
        /// </summary>
        public CutSettings Cut => new( Site );

        public BendSettings Bend => new( Site );
    }
}
