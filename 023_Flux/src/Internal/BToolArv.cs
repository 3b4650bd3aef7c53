/*
 * Maps named export fields to values for a tool and for one of its catalog pieces.
 * ToolARVFields.GetValue switches on the field name and returns constants, tool properties, or
 * values derived by private properties such as group, height, holder and order number.
 * ToolARVPieceFields does the same per catalog piece. In both, an unknown name is logged and
 * yields an empty string.
 */
using System;
using System.Linq;

namespace Flux.Internal
{
	class ToolARVFields
	{
		public readonly BTool T;
		private readonly BDie D;
		private readonly BPunch P;
		public ToolARVFields( BTool tool )
		{
			T = tool;
			// D and P are non-null only for a die or a punch respectively. Die- and punch-specific
			// cases use pattern matches or null-conditionals on them.
			D = T as BDie;
			P = T as BPunch;
		}

		public object GetValue( string name )
		{
			switch( name ) {
			case "ID":
				return 1;
			case "Typ":
				return T.Name;
			case "GruppeID":
			case "WZG_OW_GRUPPE_ID":
			case "WZG_MA_GRUPPE_ID":
				return Group;
			case "BeschreibungID":
				return T.WZGTyp;
			case "AufnahmeID":
				return Valency;
			case "WzgAufnahmeID":
				return ValencyOther;
			case "WerkstoffID":
				return 1;
			case "EndbearbeitungID":
				return 51;
			case "Biegeart":
				return Biegeart;
			case "LageID":
				return T.IsUpper ? 13 : 14;
			case "EinbauID":
				return 12;
			case "MontageID":
				return Holder.IsBlank() ? 8 : 9;
			case "FestigkeitVon":
				return 1080.0;
			case "FestigkeitBis":
				return 1180.0;
			case "BelastungMax":
				return T.MaxLoad;
			case "Gewicht":
				return (T.Shape.Sum( a => a.Area ) / 131).Round( 0 );
			case "Arbeitshoehe":
				return Height;
			case "NachschleifLaenge":
				return 0.0;
			case "SkizzeDetail":
				return DwgName;
			case "MatrizenformID":
			case "StempelformID":
			case "WellenformID":
				// A rotary shaft whose first shape is not a circle maps as "Conic". Any other tool
				// maps by its group name.
				return TBendLibImport.ShapeToID(
					T.SplFlavor == BTool.ESplFlavor.RShaft && !T.Shape.First().IsCircle
						? "Conic"
						: T.Group );
			case "RadiusEnde":
			case "WZG_OW_RADIUS":
			case "RadiusStart":
			case "Radius":
				return T.GetRadius();
			case "WZG_MA_WINKEL":
				return (int)T.GetAngle();
			case "Winkel":
				return T.GetAngle().Round( 2 );
			case "Gesenkweite":
			case "WZG_MA_GESENKWEITE":
				return T.GetVWidth();
			case "FingerabstandMin":
				return 0.5;
			case "MittenVersatz":
				// The negated YShift of the die, or else of the punch, is used. A tool that is
				// neither yields 0.0.
				float? d1 = -D?.YShift ?? -P?.YShift;
				return d1 ?? 0.0;
			case "BohrungMoeglich":
				// Returns 4 only for a die with a positive HemBlockMountPos, and 5 otherwise,
				// including for punches.
				return D is { HemBlockMountPos: > 0 } ? 4 : 5;
			case "Haltertyp":
				return Holder;
			case "DistblockVorne":
				return D?.HemBlockMountPos ?? 0.0;
			case "DistblockHinten":
				return 0.0;
			case "GWOhneRadius":
				return D is { VWidthType: BDie.EVWidthType.Sharp } ? 4 : 5;
			case "Falzspalte":
				return 5;
			case "TypAlt":
				return T.ShortName;
			case "Nutgrundradius":
				return T.GetRadius();
			case "Profilnummer":
				return T.OrderNo ?? "";
			case "FalzEinlegePositionX":
				// Only an I0 hem die supplies SplParams here, with the first one negated.
				return D is { IsI0HemDie: true } ? -D.SplParams[0] : 0.0;
			case "FalzHoehe":
				return D is { IsI0HemDie: true } ? D.SplParams[1] : 0.0;
			case "ZHoehe":
				return T.SplParams[6];
			case "RadiusSpitze":
				return T.GetRadius();
			case "RadiusMatrize":
				return 2.0;
			case "WinkelOben":
				return 90.0;
			case "WinkelUnten":
				return 90.0;
			case "VersatzBgOben":
				// ZPeakGap is split in half with opposite signs between the two offset fields. For
				// example, a gap of 20 gives -10 and +10.
				return ZPeakGap / -2;
			case "VersatzBgUnten":
				return ZPeakGap / +2;
			case "BiegenImGesenk":
				return 4;
			case "WinkelEndlage":
				return 45.0;
			case "SymmetrieX_Negativ":
				return T.Shape.GetBound().XMin.Round( 2 );
			case "SymmetrieX_Positiv":
				return T.Shape.GetBound().XMax.Round( 2 );
			case "WZG_MA_BIEGEART":
			case "WZG_OW_BIEGEART":
				return 1;
			case "ZudrueckFlag":
				return IsHemPunch ? 4 : 5; // 5=>off
			case "ZudrueckHoehe":
				return IsHemPunch ? T.SplParams[2] : 0.0;
			case "ZudrueckBreite":
				// Hem punches whose name starts with a specific prefix, matched
				// case-insensitively, use 8 instead of SplParams[1].
				return IsHemPunch ? (T.Name.StartsWithIC( "OW215/K" ) ? 8f : T.SplParams[1]) : 0.0;
			case "ZudrueckVersatz":
				return IsHemPunch ? T.SplParams[0] : 0.0;
			case "Verwendung":
				return 1;
			case "BoostGruppeID":
				return T.AltToolGroup;
			case "Einbauhoehe":
				return T.InstallHeight;
			case "Brudergesenk":
			case "BestellnrDistVorne":
			case "WZG_MA_REFERENZ":
			case "WZG_OW_REFERENZ":
			case "Identifizierung":
			case "TypPassendesWzg":
			case "BestellnrDistHinten":
			case "ZugeordneteProfilnummer":
				return "";
			case "NachgiebigkeitXX":
			case "NachgiebigkeitYY":
			case "NachgiebigkeitXY":
			case "NachgiebigkeitYX":
			case "VersatzPosition0":
			case "MaximaleWzgTiefe":
			case "MinRadiusWelle":
			case "MaxRadiusWelle":
			case "MinimalOffset":
			case "BlechDickeMin":
			case "BlechDickeMax":
			case "Eintauchtiefe":
			case "EinbauVersatz":
			case "Falzversatz":
			case "Mutepunkt":
			case "WinkellageEinsatz":
			case "SonderRadiusMin":
			case "SonderRadiusMax":
			case "SonderWinkelMin":
			case "SonderWinkelMax":
			case "FalzspaltBreite":
			case "BelastungMaxZudruecken":
				return 0.0;
			case "WerkzeugwechslerFlag":
			case "EinbauSafetyClickID":
				return 0;
			default:
				Log.OutL( "Unknown Field {0}", name );
				// Unlisted names do not fail: they are logged and exported as an empty string.
				return "";
			}
		}

		int Biegeart
		{
			get
			{
				// Swing folding takes precedence over coining.
				if( (T.Flags & BTool.EFlags.SwingFolding) != 0 )
					return 5;
				if( T.IsCoining )
					return 3;
				return 2;
			}
		}

		public string DwgName
		{
			get
			{
				return OrderNo + ".wzg";
			}
		}

		string Group
		{
			get
			{
				// An explicit group wins. Otherwise a die builds its group from whole-number V
				// width and angle padded to two digits, so width 8 and angle 88 give "EVG08W88". A
				// punch gets "OWR" plus its radius to two decimals.
				if( T.ToolGroup != null )
					return T.ToolGroup;
				if( D != null ) {
					var w = D.VWidth.RoundN();
					var a = D.Angle.RoundN();
					return $"EVG{w:D2}W{a:D2}";
				} else if( P != null )
					return "OWR" + P.Radius.ToS( 2 );
				return "";
			}
		}

		double Height
		{
			get
			{
				if( T is BDie && T.BottomValency == EBValency.SZB )
					return T.Height + 15; // 15mm zus. Baugruppenhöhe
				if( T is BAdapter && T.BottomValency == EBValency.HZB )
					return T.Height + T.InstallHeight;
				if( T.SplFlavor == BTool.ESplFlavor.RShaft )
					return T.SplParams[0];
				return T.Height;
			}
		}

		string Holder
		{
			get
			{
				// For a punch, the top valency alone picks the holder text, and unmatched punches
				// return an empty string. The die's bottom valency is consulted only when the tool
				// is not a punch, and a custom die returns its own holder text.
				switch( P ) {
				case { TopValency: EBValency.H209S }:
					return "OW209/S";
				case { TopValency: EBValency.H391K }:
					return "OW/K 130 (OW390)";
				case { TopValency: EBValency.HZB }:
					return "OW/K 90";
				case { TopValency: EBValency.H308K }:
					return "OW308/S";
				case { TopValency: EBValency.H308S }:
					return "OW308/S";
				case null:
					break;
				default:
					return "";
				}

				switch( D?.BottomValency ) {
				case EBValency.Custom:
					return D.CustomHolder;
				case EBValency.SZB:
					return "EV/70";
				default:
					return "";
				}
			}
		}

		bool IsHemPunch
		{
			get
			{
				return T.SplFlavor == BTool.ESplFlavor.HemPunch || T.SplFlavor == BTool.ESplFlavor.I0HemPunch;
			}
		}
		string OrderNo
		{
			get
			{
				if( !T.OrderNo.IsBlank() )
					return T.OrderNo;
				// Without an order number, the Guid's hash printed unsigned is used. Under
				// testing, BA.TestId replaces it.
				uint hash = (uint)T.Guid.GetHashCode();
				if( BA.Testing )
					hash = (uint)BA.TestId;
				return "T"+hash.ToString();
			}
		}

		int Valency
		{
			get
			{
				// An upper tool reports its top valency and a lower tool its bottom valency.
				// ValencyOther reports the opposite side.
				return TBendLibImport.BValencyToValdanoID( T.IsUpper ? T.TopValency : T.BottomValency );
			}
		}

		int ValencyOther
		{
			get
			{
				return TBendLibImport.BValencyToValdanoID( T.IsUpper ? T.BottomValency : T.TopValency );
			}
		}

		double ZPeakGap
		{
			get
			{
				// Only Z-bend dies and punches have a peak gap. Every other tool yields 0, which
				// zeroes both offset fields.
				if( T.SplFlavor == BTool.ESplFlavor.ZBendDie || T.SplFlavor == BTool.ESplFlavor.ZBendPunch )
					return T.SplParams[0];
				return 0;
			}
		}
	}

	class ToolARVPieceFields
	{
		public readonly string DwgName;
		private readonly BTool.CatalogPiece P;
		private readonly BTool T;
		public ToolARVPieceFields( BTool tool, BTool.CatalogPiece piece )
		{
			T = tool;
			P = piece;
			DwgName = OrderNo + ".wzg";
			if( piece.Shapes == null )
				DwgName = null;
		}
		public object GetValue( string name )
		{
			switch( name ) {
			case "ID":
				return 1;
			case "WZG_LAENGE":
				return P.Length;
			case "WZG_TYP_ID":
				return P.WZGArt;
			case "WZG_ANZAHL":
				return P.Qty;
			case "WZG_ZEICHNUNG":
				return DwgName ?? "";
			case "WZG_BESTELLNUMMER":
				return OrderNo;
			case "WZG_MAXBELASTUNG":
				return T.MaxLoad;
			case "WZG_AUFNAHMELAENGE":
				return P.InsertLength;
			default:
				Log.OutL( "Unknown field " + name + " in PieceFieldProvider!" );
				return "";
			}
		}
		string OrderNo
		{
			get
			{
				if( !(P.OrderNo ?? "").IsBlank() )
					return P.OrderNo;
				// The fallback order number is derived from tool name, piece type and length.
				// Under testing it is a Random value seeded by that string's length, so it repeats
				// between runs.
				var s = $"{T.Name}:{P.WZGArt}:{P.Length}";
				if( BA.Testing )
					return new Random( s.Length ).Next().ToString();
				return ((uint)s.GetHashCode()).ToString();
			}
		}
	}
}
