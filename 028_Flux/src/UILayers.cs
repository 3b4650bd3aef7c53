/*
 * Supplies drawing settings for each layer, loaded once from a layers file and looked up by
 * ELayer. Get builds a table on first use, and the other helpers take line type, color and z-level
 * from it, falling back to values the caller passes in.
 */
using static Flux.BA;

namespace Flux;
public class UILayer {
	public ELayer Layer;
	/// <summary>
	/// The AuDefault values repeat the field initializers.
	/// </summary>
	[AuDefault("#FF00BFFF")]
	public Color32 Selected = Clr(0xFF00BFFF);
	[AuDefault("#FFFF4040")]
	public Color32 Error = Clr(0xFFFF4040);
	[AuDefault("#FFFF40FF")]
	public Color32 ErrorSelected = Clr(0xFFFF40FF);
	public bool Moodless;
	[AuDefault(1f)]
	public float LineWidth = 1;
	public bool SkipDuringPick;
	public Color32 Normal;
	public ELType LineType;
	[AuDefault((byte)100)]
	public byte ZLevel = 100;
	public bool DynamicZLevel;
}

public class UILayers {
	public int	Version = 1;
	public UILayer[]		All;

	static UILayers sIt;
	public static UILayer Get(ELayer e) {
		if ( sIt == null ) {
			using ( var os = OpenRead("wad:gl/layers.curl") )
				sIt = (UILayers)AuCurl.Load(os);

			// The table has 82 slots indexed by each layer's byte value. A later file entry for
			// the same layer overwrites an earlier one, and layers absent from the file get a
			// default UILayer.
			var aArr = new UILayer[ 82 ];
			foreach ( var layer in sIt.All )
				aArr[ (byte)layer.Layer ] = layer;

			for ( int i=0 ; i<aArr.Length ; ++i )
				aArr[ i ] ??= new UILayer();

			sIt.All = aArr;
		}

		return sIt.All[ (byte)e ];
	}

	public static byte GetLinetype(ELayer eLayer, byte splLineType) {
		// Entity2 takes the caller's line type, and every other layer uses its configured one.
		if ( eLayer != ELayer.Entity2 )
			return (byte)Get(eLayer).LineType;

		return splLineType;
	}

	public static Color32 GetColor(ELayer elayer, EMood mood, Color32 splColor) {
		var layers = UILayers.Get(elayer);
		// A Normal color equal to Color32.Nil means the layer has none, so the caller's color is
		// used. Moodless layers ignore the mood entirely.
		if ( layers.Moodless ) {
			return layers.Normal == Color32.Nil ? splColor : layers.Normal;
		}

		switch ( mood ) {
			case EMood.Nil:
			case EMood.Normal:
				return layers.Normal == Color32.Nil ? splColor : layers.Normal;

			case EMood.Selected:		return layers.Selected;
			case EMood.Error:       return layers.Error;
			case EMood.ErrorSelected:        return layers.ErrorSelected;
			case EMood.Highlighted:	return BA.Clr(0xFF00FF00);
			case EMood.Disabled:    return BA.Clr(0xFFD0D0D0);
			case EMood.Grayscale:   return layers.Normal == Color32.Nil ? splColor.ToGray() : layers.Normal.ToGray();
		}
		throw new IncompleteException("GetColor for mood {0}", mood);
	}

	public static short GetZLevel(ELayer elayer, short addZLevel) {
		var layers = Get(elayer);
		// With DynamicZLevel, a ZLevel of 100 and an offset of 5 give 105. Otherwise the offset is
		// ignored.
		if ( layers.DynamicZLevel )
			return (short)(layers.ZLevel + addZLevel);

		return layers.ZLevel;
	}
}
