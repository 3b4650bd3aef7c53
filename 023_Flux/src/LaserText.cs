/*
 * A laser text-marking step anchored at a point entity. It holds text, font height, angle and
 * position, and it measures text size from per-character width factors read once from a CSV
 * resource. Size is cached and cleared by Dirty, which also fires the geometry notifications. The
 * cleaned text is cached and cleared only when Text changes. Code generation writes the cleaned
 * text, where characters missing from the width table become '_', so the output matches the
 * measured size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

#nullable disable
namespace Flux
{
  public class LaserText : LaserStep
  {
    /// <summary>
    /// Stays Guid.Empty unless the constructor is given a rule; IsIdentical compares it.
    /// </summary>
    private Guid mRuleId = Guid.Empty;
    private double mAngle;
    private string _cleanedText;
    private float mFontHeight;
    private Point2 mPosition;
    private Size2? _size;
    private string mText;
    private bool mUserModified;
    private Dictionary<char, float> _charFactors;

    public LaserText(Entity2 ent, CutConfig config, Guid ruleId = default (Guid))
      : base(ent, config)
    {
      this.mRuleId = ruleId;
    }

    private LaserText()
    {
    }

    public override CutStep Clone(Entity2 ent, CutConfig config)
    {
      LaserText laserText = base.Clone(ent, config) as LaserText;
      // The position comes from the new point entity rather than being copied. Dirty then clears
      // the cached size.
      laserText.mPosition = (ent as E2Point).Pt;
      laserText.Dirty();
      return laserText;
    }

    public double Angle
    {
      get => this.mAngle;
      set
      {
        if (this.mAngle.EQ(value))
          return;
        this.mAngle = value;
        this.Dirty();
      }
    }

    public string CleanedText
    {
      get => this._cleanedText ?? (this._cleanedText = this.CleanText(this.mText));
    }

    public float FontHeight
    {
      get => this.mFontHeight;
      set
      {
        if (this.mFontHeight.EQ(value))
          return;
        this.mFontHeight = value;
        this.Dirty();
      }
    }

    public Point2 Position
    {
      get => this.mPosition;
      set
      {
        if (this.mPosition.EQ(value))
          return;
        this.mPosition = value;
        // Keeps the anchoring point entity in step with the text position.
        if (this.Entity is E2Point point)
          point.Pt = value;
        this.Dirty();
      }
    }

    public Guid RuleId => this.mRuleId;

    public Size2 Size
    {
      get
      {
        Size2? size = this._size;
        if (!size.HasValue)
        {
          Size2 sizeValue = this.ComputeTextSize();
          this._size = new Size2?(sizeValue);
          return sizeValue;
        }
        return size.GetValueOrDefault();
      }
    }

    public string Text
    {
      get => this.mText;
      set
      {
        // Uses ordinal string comparison, so two null texts count as equal and do not fire Dirty.
        if (!(this.mText != value))
          return;
        this.mText = value;
        this._cleanedText = null;
        this.Dirty();
      }
    }

    public bool UserModified
    {
      get => this.mUserModified;
      set => this.mUserModified = value;
    }

    public override void AccumulateEst(EstAccumulator eacc)
    {
    }

    public override Bound2 Bound
    {
      get
      {
        Point2 start = this.Position;
        Point2 end = this.Position;
        // The bound spans the position and the far corner reached by moving the width along the
        // angle, then the height perpendicular to it. For example, angle 0, size (10, 4) and
        // position (0, 0) give (0, 0) to (10, 4).
        Point2 corner = end.RadialMove(this.Size.X, this.Angle);
        return new Bound2(start, corner.RadialMove(this.Size.Y, this.Angle + Math.PI / 2.0));
      }
    }

    public override Bound2 GetBound(Matrix2 xfm)
    {
      // Only the start is transformed before use; the far corner is built untransformed and then
      // transformed.
      Point2 start = this.Position * xfm;
      Point2 end = this.Position;
      Point2 corner = end.RadialMove(this.Size.X, this.Angle);
      return new Bound2(start, corner.RadialMove(this.Size.Y, this.Angle + Math.PI / 2.0) * xfm);
    }

    public override bool IsMarking => true;

    /// <summary>
    /// The baseline starts one descent perpendicular to the angle from the position.
    /// </summary>
    public override Point2 Start => this.Position.RadialMove(this.FontDescent, this.Angle + Math.PI / 2.0);

    public override Point2 End => this.Start.RadialMove(this.Size.X, this.Angle);

    public override void Dirty()
    {
      // Only the size cache is cleared here; the cleaned text depends on Text alone.
      this._size = new Size2?();
      this.PFire(EProp.Flux_HasPitches);
      this.PFire(EProp.Geom);
      this.PFire(EProp.Masked);
    }

    public override double DistTo(Point2 pt)
    {
      // Distance is measured to the baseline segment, not to the text box.
      return new Segment(this.Start, this.End).DistTo(pt, false);
    }

    public override void Dump(TextWriter tw, int flags)
    {
      base.Dump(tw, flags);
      tw.Write("  Text:{0}  Height:{1}  Angle:{2}", this.mText ?? "", this.mFontHeight.ToS(2), this.mAngle.ToS(3));
    }

    public override void GenCode(ICodeGenerator cg)
    {
      // A step with no text emits no code.
      if (this.mText == null)
        return;
      cg.WriteText(this.CleanedText, this.FontHeight, this.Angle);
    }

    public override bool IsIdentical(CutStep other, bool ignoreAutos = false)
    {
      if (!base.IsIdentical(other, ignoreAutos))
        return false;
      LaserText laserText = other as LaserText;
      if (laserText == null || !this.mAngle.EQ(laserText.mAngle) || this.mText != laserText.mText || !this.mFontHeight.EQ(laserText.mFontHeight) || this.mRuleId != laserText.mRuleId)
        return false;
      return this.mPosition == laserText.mPosition;
    }

    public override void LaserPageChanged()
    {
    }

    public Pline GetBoxPline(float plusSize)
    {
      Size2 size = this.Size;
      size.X += plusSize;
      size.Y += plusSize;
      Pline pline = new Pline();
      Point2 corner = Point2.Zero;
      pline.Add(corner);
      corner = corner.RadialMove(size.X, this.Angle);
      pline.Add(corner);
      corner = corner.RadialMove(size.Y, this.Angle + Math.PI / 2.0);
      pline.Add(corner);
      corner = corner.RadialMove((double) -size.X, this.Angle);
      return pline.Add(corner).Close();
    }

    /// <summary>
    /// For height 10 the descent is 3.17, so the computed size height is 13.17.
    /// </summary>
    private double FontDescent => this.mFontHeight * 0.317;

    private string CleanText(string text)
    {
      if (text == null)
        return null;
      StringBuilder sb = new StringBuilder();
      foreach (char ch in text)
      {
        // Characters without a width entry are replaced with '_' so that they match how
        // ComputeTextSize measures them.
        if (this.CharWidths.ContainsKey(ch))
          sb.Append(ch);
        else
          sb.Append('_');
      }
      return sb.ToString();
    }

    private Size2 ComputeTextSize()
    {
      double height = this.mFontHeight + this.FontDescent;
      // Blank text keeps a small nonzero width of 0.001, so the box is not degenerate.
      if (this.mText.IsBlank())
        return new Size2(0.001, height);
      double x = 0.0;
      foreach (char ch in this.mText)
      {
        float factor;
        if (this.CharWidths.TryGetValue(ch, out factor))
          x += (double) (this.mFontHeight * factor);
        else
          x += (double) (this.mFontHeight * this.CharWidths['_']);
      }
      return new Size2(x, height);
    }

    private Dictionary<char, float> CharWidths
    {
      get
      {
        Dictionary<char, float> LoadCharFactors()
        {
          Dictionary<char, float> factors = new Dictionary<char, float>();
          // Skips the header row. Column 1 is an integer character code and column 2 is the width
          // factor. Rows with a non-positive factor or an unparsable code are dropped, and later
          // rows overwrite earlier ones.
          foreach (string line in BA.OpenRead("wad:core/laser/TCWriteCharacters.csv").ReadAllLines().Skip<string>(1))
          {
            string[] fields = line.SplitCSV(',');
            float factor = fields[2].ToFloat(0.0f);
            int charCode;
            if ((double) factor > 0.0 && int.TryParse(fields[1], out charCode))
              factors[(char) charCode] = factor;
          }
          return factors;
        }
        // Loaded at most once per instance, on first access.
        if (this._charFactors == null)
          this._charFactors = LoadCharFactors();
        return this._charFactors;
      }
    }
  }
}
