/*
 * Wraps a core part-info record and presents part metadata: names, comments, material, thickness,
 * weight, attachments and entries from its string dictionary. It also exposes values drawn from
 * the owning part, P, such as sizes, grain, film, treatment and a hex-encoded thumbnail. Several
 * getters return fixed values instead of reading time, GUID, author or rendering when BA.Testing
 * is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Flux.Desktop;
using Flux.DocIO;
using Flux.NC;

namespace Flux.API;

public class PartInfo
{
	internal readonly Flux.PartInfo Q;

	protected internal PartInfo(Flux.PartInfo q)
	{
		Q = q;
	}

	internal static PartInfo? Wrap(Flux.PartInfo? q)
	{
		if (q != null)
		{
			return new PartInfo(q);
		}
		return null;
	}

	public override string ToString()
	{
		return ((object)Q).ToString();
	}

	public override int GetHashCode()
	{
		return ((object)Q).GetHashCode();
	}

	public override bool Equals(object? obj)
	{
		return obj is PartInfo partInfo && ((object)partInfo.Q).Equals((object)Q);
	}

	[Rep(655)]
	public string Comments
	{
		get
		{
			return Q.Comments;
		}
		set
		{
			Q.Comments = value;
		}
	}

	public Dictionary<string, string> Dict => Q.Dict;

	[Rep(653)]
	public string FileName
	{
		get
		{
			return Q.FileName;
		}
		set
		{
			Q.FileName = value;
		}
	}

	[Rep(650)]
	public string Name
	{
		get
		{
			return Q.Name;
		}
		set
		{
			Q.Name = value;
		}
	}

	public int QtyInAssy => Q.QtyInAssy;

	public string SrcFilename => Q.SrcFilename;

	public EUnit Unit => (Flux.API.EUnit)Q.Unit;

	public string DisplayName
	{
		get
		{
			return Q.DisplayName;
		}
		set
		{
			Q.DisplayName = value;
		}
	}

	public int ProgNo
	{
		get
		{
			return Q.ProgNo;
		}
		set
		{
			Q.ProgNo = value;
		}
	}

	[Rep(EGTag.Thickness)]
	public double Thickness
	{
		get
		{
			return Q.Thickness;
		}
		set
		{
			Q.Thickness = value;
		}
	}

	[Rep(EGTag.Weight)]
	public double Weight => Q.Weight;

	public Attachment[] Attachments
	{
		get
		{
			// Attachments are loaded onto the core record before being read, and each read builds
			// a new array of wrappers.
			Q.LoadAttachments(false);
			return Q.Attachments.Select((Flux.Attachment a) => Attachment.Wrap(a)).ToArray();
		}
	}

	[Rep(651)]
	[Obsolete("Use MatlName instead")]
	public string Material
	{
		get
		{
			return Q.MatlName;
		}
		set
		{
			Q.MatlName = value;
		}
	}

	internal string RawMaterial => Q.RawMaterial.Name;

	public string? MatlName
	{
		get
		{
			return Q.MatlName;
		}
		set
		{
			Q.MatlName = value;
		}
	}

	[Rep(3595)]
	public string PartID => Q.Dict.SafeGet("DwgNumber") ?? P.DisplayName;

	[Rep(3596)]
	public string Customer
	{
		get
		{
			return Q.Dict.SafeGet("Customer") ?? "";
		}
		set
		{
			// Writes through the dictionary indexer, which adds the key when absent.
			Q.Dict["Customer"] = value;
		}
	}

	[Rep(3597)]
	public string JobNumber => Q.Dict.SafeGet("JobNumber") ?? "";

	[Rep(3598)]
	public string Tags => Q.Dict.SafeGet("Tags") ?? "";

	[Rep(654)]
	public string? Author
	{
		get
		{
			if (!BA.Testing)
			{
				return Q.Dict.SafeGet("Author");
			}
			return "FluxTest";
		}
	}

	[Rep(781)]
	public string? CodeFileName
	{
		get
		{
			return Q.Dict.SafeGet("CodeFileName");
		}
		set
		{
			Q.Dict["CodeFileName"] = value;
		}
	}

	[Rep(795)]
	internal string? CodeFileNameNoPath => System.IO.Path.GetFileName(CodeFileName);

	internal string? CodeFileNameRoot => System.IO.Path.GetFileNameWithoutExtension(CodeFileName);

	public DateTime CodeTimestamp
	{
		get
		{
			if (BA.Testing)
			{
				return new DateTime(2016, 3, 4, 16, 10, 0);
			}
			return DateTime.Now;
		}
	}

	internal string FileNameBase => System.IO.Path.GetFileNameWithoutExtension(Q.FileName);

	public EGrain Grain
	{
		get
		{
			// Grain lives in the owning part's settings, not on this record; Film and Treatment
			// use those same settings.
			return (Flux.API.EGrain)P.Settings.Info.Grain;
		}
		set
		{
			P.Settings.Info.Grain = (Flux.EGrain)value;
		}
	}

	public DateTime PartTimestamp
	{
		get
		{
			if (BA.Testing)
			{
				return new DateTime(2016, 1, 2, 9, 30, 0);
			}
			if (!string.IsNullOrWhiteSpace(FileName))
			{
				// Files the repository holds use its time, falling back to now when it gives none.
				// Other names use the file system's last write time. Anything else gives the
				// current time.
				if (BHub.Repo.IsFile(FileName))
				{
					DateTime? time = BHub.Repo.GetTime(FileName);
					return time ?? DateTime.Now;
				}
				FileInfo fileInfo = new FileInfo(FileName);
				if (fileInfo.Exists)
				{
					return fileInfo.LastWriteTime;
				}
			}
			return DateTime.Now;
		}
	}

	public EFilm Film
	{
		get
		{
			return (Flux.API.EFilm)Q.Owner.Settings.Info.Film;
		}
		set
		{
			Q.Owner.Settings.Info.Film = (Flux.Sheaf.EFilm)value;
		}
	}

	[Rep((EGTag)28)]
	public Size2 FlatSize
	{
		get
		{
			// Without a drawing the default size is returned; otherwise width and height come from
			// the drawing's polyline bounds.
			if (P.Dwg == null)
			{
				return default(Size2);
			}
			Flux.Bound2 plineBound = P.Dwg.PlineBound;
			return new Size2(plineBound.Width, plineBound.Height);
		}
	}

	internal string HexEncodeThumbnail
	{
		get
		{
			if (BA.Testing)
			{
				return "...thumbnail...";
			}
			int cx = 230;
			int cy = 150;
			// Passes twice the target size, 460 by 300, to the thumbnail call, then scales the
			// figure's bitmap down to 230 by 150 and takes its BMP bytes.
			Flux.Figure figure = P.MakeThumbnail(Flux.Geo.P2N(2 * cx, 2 * cy), Flux.Color32.White, dwgView: false);
			byte[] bitmap = figure.Bitmap.Resize(cx, cy).ToBMP();
			StringBuilder stringBuilder = new StringBuilder(bitmap.Length * 2);
			foreach (byte b in bitmap)
			{
				// Each byte becomes two uppercase hex digits, high nibble first. Digits below 10
				// add 48 to reach '0' to '9', others add 55 to reach 'A' to 'F'; for example 0x3C
				// gives '3' (3+48=51) and 'C' (12+55=67).
				int high = b >> 4;
				int low = b & 0xF;
				if (high < 10)
				{
					high += 48;
				}
				else
				{
					high += 55;
				}
				stringBuilder.Append((char)high);
				if (low < 10)
				{
					low += 48;
				}
				else
				{
					low += 55;
				}
				stringBuilder.Append((char)low);
			}
			return stringBuilder.ToString();
		}
	}

	[Rep((EGTag)26)]
	public Size3 ModelSize
	{
		get
		{
			// The model's bound is preferred over the surface model's; with neither, the default
			// size is returned.
			if (P.Model != null)
			{
				return new Size3(new Bound3(P.Model.Bound));
			}
			if (P.SurfaceModel != null)
			{
				return new Size3(new Bound3(P.SurfaceModel.Bound));
			}
			return default(Size3);
		}
	}

	internal Flux.Part P => Q.Owner;

	[Rep(927)]
	internal string UnitName
	{
		get
		{
			// Any unit other than 0 is named in inches, so only 0 gets metric names;
			// WeightUnitName follows the same rule.
			if (Unit != 0)
			{
				return "in.";
			}
			return "mm";
		}
	}

	[Rep(1135)]
	internal string WeightUnitName
	{
		get
		{
			if (Unit != 0)
			{
				return "lbs";
			}
			return "kg";
		}
	}

	[Rep(656)]
	public Guid Guid
	{
		get
		{
			if (!BA.Testing)
			{
				return Q.Guid;
			}
			return default(Guid);
		}
		set
		{
			Q.Guid = value;
		}
	}

	[Rep(1193)]
	internal string NCMaterial
	{
		get
		{
			// A bend technology's material takes precedence over the part's material name.
			if (P.BendTech != null)
			{
				return new BendTech(P.BendTech).Material;
			}
			return MatlName;
		}
	}

	public double Tensile
	{
		get
		{
			// A TensileStrength entry is used only when it parses to a nonzero value; otherwise
			// the material's own tensile strength is returned.
			double tensile = Q.Dict.SafeGet("TensileStrength", "").ToDouble();
			if (tensile != 0.0)
			{
				return tensile;
			}
			return Q.Material.Tensile;
		}
	}

	public double EModulus => Q.Material.EModulus;

	public ETreatment Treatment
	{
		get
		{
			return (Flux.API.ETreatment)Q.Owner.Settings.Info.Treatment;
		}
		set
		{
			Q.Owner.Settings.Info.Treatment = (Flux.Sheaf.ETreatment)value;
		}
	}
}
