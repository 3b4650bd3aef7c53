/*
 * Base class for report items: it holds the item's box, owning report, enclosing subreport and a
 * bit set of flags shared with subclasses. It also supplies the helpers the derived items use to
 * render. Items read values through GetDataSource, which finds a named source on the owning report
 * and then a dotted member path on it. Metric values are converted for imperial display when the
 * report or the item asks for it. GetPrintable turns values into text, and SetProps copies the
 * item's settings onto the device before drawing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Flux;

namespace Flux
{
	[HubModifyAttribute]
	public class RItem : ISheafSite, INotifyPropChanged
	{
		#region Fields

		Bound2 mBound;
		public float YActual;
		RISubreport mEnvelope;
		protected EFlags mFlags;
		Report mOwner;
		/// <summary>
		/// 0 lets GetData take the unit from the report's source; any other value overrides it,
		/// with 2 meaning inch units.
		/// </summary>
		public int Unit = 0;
		public string VisibilityPath;
		public string VisibilitySourcePath;
		PropChangedHandler mPCHandler;
		object _visibilitySource = null;
		List<string> _paths = null;
		Dictionary<SH, object> mSHDict;

		#endregion

		#region Protected Enums

		[Flags]
		protected enum EFlags
		{
			Selected = 1 << 0,
			QRCode = 1 << 1,
			PageNo = 1 << 2,
			FixedHeight = 1 << 3,
			Barcode = 1 << 4
		}

		#endregion

		#region Constructors

		protected RItem(Report report)
			{
			mOwner = report;
			}

		protected RItem()
			{
			}

		#endregion

		#region Properties

		public virtual Bound2 Bound
			{
			get
				{
					return mBound;
				}

			set
				{
					mBound = value;
				}
			}

		/// <summary>
		/// Builds a new settings wrapper around this item on each read.
		/// </summary>
		public RItemSettings Settings => new RItemSettings(this);

		public bool IsSelected
			{
			get
				{
					return (mFlags & EFlags.Selected) != 0;
				}

			set
				{
				// Property-change listeners are notified only when the selection actually changes.
				if(value == IsSelected) { return; }

				if(value)
					{
					mFlags |= EFlags.Selected;
					}
				else
					{
					mFlags &= ~EFlags.Selected;
					}

				PFire(EProp.Selected);
				}
			}

		public RISubreport Envelope
			{
			get
				{
					return mEnvelope;
				}

			set
				{
					mEnvelope = value;
				}
			}

		public Report Owner
			{
			get
				{
				return mOwner;
				}

			set
				{
					mOwner = value;
				}
			}

		public virtual string Path
			{
			get
				{
					return null;
				}

			set
				{
				}
			}

		#endregion

		#region Methods

		public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
			{
			BA.PWatch(ref mPCHandler, handler, file, line);
			}

		public void PUnwatch(PropChangedHandler handler)
			{
			BA.PUnwatch(ref mPCHandler, handler);
			}

		public void PFire(EProp prop)
			{
			mPCHandler.Fire(this, prop);
			}

		protected object GetData(object obj, string name, int unit)
			{
			try
				{
				object data = obj.GetField(name);
				bool isInch = (FX.DefaultUnit == EUnit.Inch);

				// Null values and lists are returned as read, without unit conversion.
				if(data == null || data is IList) return data;

				// The report's source decides the unit: a "Part" entry's Info.Unit is tried first,
				// then a "Layout" entry's Unit, else the default unit.
				if(Owner != null)
					{
					if(Owner.Source.TryGetValue("Part", out object part))
						{
						isInch = ((EUnit)(part.GetField("Info.Unit") ?? FX.DefaultUnit) == EUnit.Inch);
						}
					else
						if(Owner.Source.TryGetValue("Layout", out object layout))
						{
						isInch = ((EUnit)(layout.GetField("Unit") ?? FX.DefaultUnit) == EUnit.Inch);
						}
					}

				if(unit != 0) isInch = unit == 2;

				MemberInfo member = FX.GetMemberInfo(obj.GetType(), name);
				RepAttribute rat = member.GetCustomAttribute<RepAttribute>();
				ESemantics semantics = rat?.Semantics ?? ESemantics.None;
				double multiplier = 1;
				double offset = 0;

				// The member's Rep attribute tells what the value measures. Radians become degrees
				// (times about 57.3). Coordinates, velocities, strain rates and accelerations are
				// divided by 25.4 for inches. Temperatures map Celsius to Fahrenheit, e.g. 100 to
				// 212.
				switch(semantics)
					{
					case ESemantics.Radians:
						multiplier = 360 / (Math.PI * 2);
						break;
					case ESemantics.Coordinate:
					case ESemantics.StrainRate:
					case ESemantics.Velocity:
						multiplier = isInch ? 1 / 25.4 : 1;
						break;
					case ESemantics.Acceleration:
						multiplier = isInch ? 1 / 25.4 : 1;
						break;
					case ESemantics.Temperature:
						multiplier = isInch ? 1.8 : 1;
						offset = isInch ? 32 : 0;
						break;
					case ESemantics.Force:
					case ESemantics.Stress:
					case ESemantics.None:
						break;
					}

				if(data is double doubleData)
					{
					return doubleData * multiplier + offset;
					}
				else
					if(data is float floatData)
					{
					// A float times a double yields a double, so both numeric cases return a boxed
					// double.
					return floatData * multiplier + offset;
					}

				System.Reflection.MethodInfo op = null;

				// Other types are scaled through a public static multiply operator if they have
				// one, without the temperature offset. If the lookup throws, for example because
				// several overloads make it ambiguous, the value is returned unscaled.
				try
					{
					op = data.GetType().GetMethod(
						"op_Multiply",
						System.Reflection.BindingFlags.Static
						| System.Reflection.BindingFlags.Public);
					}
				catch
					{
					}

				return op == null ? data : (data = op.Invoke(null, new object[] { data, multiplier }));
				}
			catch(Exception)
				{
				return null;
				}
			}

		public object GetDataSource(string path)
			{
			// Splits at the first dot only: "Part.Info.Length" looks up source "Part" and member
			// path "Info.Length"; the path must contain a dot.
			string[] split = path.Split('.', 2);

			if(Owner == null || !Owner.Source.TryGetValue(split[0], out object obj)) return null;

			return GetData(obj, split[1], Unit);
			}

		public object GetVisibilitySource()
			{
			// Once a non-null source is found it is cached and later calls return it directly.
			if(_visibilitySource == null && !VisibilitySourcePath.IsBlank())
				{
				string[] split = VisibilitySourcePath.Split('.', 2);

				if(Owner == null || !Owner.Source.TryGetValue(split[0], out _visibilitySource)) return null;

				if(split.Length > 1) _visibilitySource = _visibilitySource.GetField(split[1]);
				}

			return _visibilitySource;
			}

		public List<string> GetVisibilityPaths()
			{
			// Names of the source's public instance bool properties, cached once the source
			// resolves.
			return _paths ??= (GetVisibilitySource()?
				.GetType()
				.GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Where(a => a.PropertyType == typeof(bool))
				.Select(a => a.Name)
				.ToList());
			}

		protected string GetPrintable(object data, int decimals)
			{
			if(data == null) return "";
			if(decimals == -1) decimals = Settings.RepDecimals;

			switch(data)
				{
				case string             : return (string)data;
				// NaN prints as an empty string.
				case double     dval    : return dval.ToS(decimals) is var str && !(str == "NaN") ? str : "";
				case float      fval    : return fval.ToS(decimals) is var fstr && !(fstr == "NaN") ? fstr : "";
				case Point3     point   : return "(" + point.ToS(decimals) + ")";
				case Size3      size2   : return size2.ToS(decimals);
				case Size2      size3   : return size3.ToS(decimals);
				case Margin2    margin  : return margin.ToS(decimals);
				case DateTime   dtValue : return dtValue.ToS();
				case TimeSpan   tsValue : return tsValue.ToS();
				case bool       bval    : return bval ? 130.XL() : 131.XL();
				}

			if(data.GetType().IsEnum) return ((Enum)data).XL();

			// List items are printed one by one with the same decimals and joined with a comma and
			// a space.
			if(data is IList nodes)
				{
				List<string> strs = new List<string>();

				foreach(var node in nodes) strs.Add( GetPrintable(node, decimals));

				return string.Join(", ", strs);
				}

			// A hook set on Hub gets a chance before the plain ToString fallback; a null result
			// falls through to it.
			if(Hub.GetPrintable != null)
				{
				string printedString = Hub.GetPrintable.Invoke(data, decimals);
				if(printedString is not null) return printedString;
				}

			return data.ToString();
			}

		protected Typeface MakeTypeface()
			{
			var fontFamily = new FontFamily(Settings.FontFamily);
			var fontStyle = Settings.Italic ? FontStyles.Italic : FontStyles.Normal;
			var fontWeight = Settings.Bold ? FontWeights.Bold : FontWeights.Regular;

			return new Typeface(fontFamily, fontStyle, fontWeight, FontStretches.Normal);
			}

		public virtual float Render(IPageDevice dev, Report.EView view)
			{
			return Bound.Height;
            }

		/// <summary>
		/// iHeader selects the header text colour, font family, size, bold and italic instead of
		/// the normal ones; stroke, fill and alignment are the same either way.
		/// </summary>
		protected static void SetProps(IPageDevice dev, RItemSettings set, bool iHeader)
			{
			dev.StrokeColor = set.StrokeColor;
			dev.StrokeWidth = set.StrokeWidth;
			dev.FillColor = set.BgrdColor;
			dev.Alignment = set.TextAlignment;

			dev.TextColor 		= iHeader ? set.HeaderTextColor 	: set.TextColor;
			dev.FontFamily 		= iHeader ? set.HeaderFontFamily 	: set.FontFamily;
			dev.FontSize 		= iHeader ? set.HeaderFontSize 		: set.FontSize;
			dev.Bold				= iHeader ? set.HeaderBold				: set.Bold;
			dev.Italic			= iHeader ? set.HeaderItalic			: set.Italic;
			}

		string ISheafSite.		SHName 		=> GetType().XL();
		ISheafSite ISheafSite.	SHParent 	=> Owner;

		Dictionary<SH, object> ISheafSite.SHDict
			{
			get => mSHDict;
			set => mSHDict = value;
			}

		#endregion
		}
	}
