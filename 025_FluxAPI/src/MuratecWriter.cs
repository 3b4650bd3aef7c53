/*
 * Builds a press-brake bend program as XML from a part's bend technology and, when NC pictures are
 * on, saves PNG thumbnails next to the code file. Generate opens the root block, writes header
 * attributes, then runs the work, machine, tool-set and bend sections in that order, each
 * appending nested elements to the shared document D. The order matters: GenerateMachineInfo sets
 * mBHMachine, which the stopper output reads, and GenerateBendInfo sets mImgFile, which Generate's
 * final picture step uses. Positions along the table are offset by half the table length. The
 * result is the document text preceded by an XML declaration.
 */
using System.Linq;
using System.IO;
using System;

using Flux.UI;

namespace Flux.API;

class MuratecWriter
{
    /// <summary>
    /// Shared output document; each XBlock opened on it nests its elements inside the enclosing
    /// block until disposed.
    /// </summary>
    readonly Flux.Hex.XDoc D = Flux.Hex.XDoc.Make();

    readonly BendTech mTech;
    readonly PartInfo mInfo;
    readonly Part mPart;
    readonly BendMachine mMC;
    readonly int mBGCount;
    readonly double mShiftX;
    string mImgFile; //Image path + file-name without extension.
    /// <summary>
    /// Set in GenerateMachineInfo: true when the machine name starts with "BH" and its
    /// SupportForward extra is not "1"; when true, no Forward element is written for any stopper.
    /// </summary>
    bool mBHMachine;

    public MuratecWriter(Part part)
    {
        mTech = part.BendTech;
        mInfo = part.Info;
        mMC = mTech.Machine;
        mPart = part;
        mBGCount = mTech.Machine.BGCount;
        // Added to every X position written, e.g. TableLength 3000 gives 1500, so an X of -200 is
        // written as 1300.
        mShiftX = mMC.TableLength / 2.0;
    }

    public string Generate()
    {
        using (new Flux.Hex.XBlock(D, "NCProgram"))
        {
            // Set adds attributes to the open NCProgram element and returns the document, so calls
            // chain.
            _ = Set("Version", 4).Set("Customer", "").Set("ProductName", mInfo.Name).Set("FigureNo", "").Set("OrderNo", "").Set("Comment", "").Set("Keyword", "");

            var date = DateTime.Now;
            // Under Sys.Testing a fixed date is written so the output is the same on every run.
            _ = Set("CreationDate", Sys.Testing ? "2016/01/01" :
                            $"{date.Year}/{date.Month:D02}/{date.Day:D02}");

            // Name truncated to 30 characters, plus the 1-based setup number when there are
            // several setups, e.g. "Bracket" at setup index 1 gives "Bracket2".
            var progName = LeftStr(mInfo.Name, 30) + (mTech.Setups.Length == 1 ? string.Empty : (mTech.Setup.Index + 1).ToString());
            Elem("ProgramName", progName);
            Elem("NumberOfProducts", 1); //Can be Nest

            GenerateWorkInfo();
            GenerateMachineInfo();
            GenerateToolSetInfo();
            GenerateBendInfo();

            // Runs after GenerateBendInfo because mImgFile is assigned there.
            if (mTech.NCPictures)
            {
                //Front and End views have been decided by the NC exporter.
                var fig = mPart.Model.GetThumbnail(Color32.White, 512, 512, -60, 135);
                fig.Resize(256, 256);
                fig.Save(mImgFile + "_3D1.png");

                // The part is unfolded before the flat drawing thumbnail is taken from Dwg.
                mPart.UnfoldTo2D(false);
                fig = mPart.Dwg.GetThumbnail(512, 512, Color32.White);
                fig.Save(mImgFile + "_2D1.png");
            }
        }
        return $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n{D}\r\n";
    }

    void GenerateWorkInfo()
    {
        using (new Flux.Hex.XBlock(D, "Work"))
        {
            var Mmap = mMC.MaterialMap;
            // Machine-specific material name, falling back to the part's own material name when
            // the map has no entry.
            var nc_mat = Mmap.SafeGet(mTech.Material, mTech.Material);
            Elem("Material", LeftStr(nc_mat, 30));
            // Written as empty elements with no value.
            Elem("TensileStrength");
            Elem("MaterialConstant");

            using (new Flux.Hex.XBlock(D, "SheetThickness"))
            {
                Elem("NominalValue", Math.Round(mInfo.Thickness, 2));
                Elem("MeasuredValue");
            }
        }
    }

    void GenerateMachineInfo()
    {
        using (new Flux.Hex.XBlock(D, "Machine", "MachineNo", mMC.Id))
        {
            var machineType = LeftStr(mMC.Name, 2);
            var supportForward = mMC.Extra.SafeGet("SupportForward") == "1";
            mBHMachine = mMC.Name.StartsWithIC("BH") && !supportForward;

            Elem("Type", machineType);
            // Tonnage scaled by 0.1, e.g. 100 becomes 10.
            Elem("MaxPower", (double)mMC.Tonnage * 0.1);
            Elem("MachineWidth", mMC.TableLength);
            Elem("Stopper", mBGCount);
        }
    }

    void GenerateToolSetInfo()
    {
        using (new Flux.Hex.XBlock(D, "ToolSet"))
        {
            int stationID = 0;

            // Stations are numbered from 1 in cluster order; BendingData later lists the same
            // numbers.
            foreach (var cluster in mTech.Setup.Clusters)
            {
                stationID++;

                // All three start as the first mount; the loop replaces each with the last mount
                // of matching kind, so a kind still not matching afterwards means the cluster
                // lacks that tool.
                BendMount
                    punch = cluster[0], die = cluster[0], holder = cluster[0];

                foreach (var item in cluster)
                {
                    switch (item.Tool.Kind)
                    {
                        case BTool.EKind.Punch: punch = item; break;
                        case BTool.EKind.Die: die = item; break;
                        case BTool.EKind.DieHolder: holder = item; break;
                    }
                }
                // A cluster without a punch ends the whole ToolSet section here, so no later
                // station is written.
                if (punch.Tool.Kind != BTool.EKind.Punch) return;

                using (new Flux.Hex.XBlock(D, "Tool", "StationNo", stationID))
                {
                    // Left edge of the punch: centre minus half its length, shifted, e.g.
                    // XPosition 0, Length 100, shift 1500 gives 1450.
                    Elem("Position", Math.Round(punch.XPosition + mShiftX - punch.Length / 2, 1));
                    Elem("Length", Math.Round(punch.Length, 1));

                    using (new Flux.Hex.XBlock(D, "Punch"))
                    {
                        Elem("Punch", LeftStr(punch.Tool.Name, 30));
                        Elem("ATC", 0);
                    }
                    using (new Flux.Hex.XBlock(D, "Die"))
                    {
                        // With no die in the cluster the Die element is left empty.
                        if (die.Tool.Kind == BTool.EKind.Die)
                        {
                            Elem("Die", LeftStr(die.Tool.Name, 30));
                            Elem("ATC", 0);
                        }
                    }
                    if (holder.Tool.Kind == BTool.EKind.DieHolder)
                        Elem("DieHolder", LeftStr(holder.Tool.Name, 30));
                    else
                        Elem("DieHolder");

                    Elem("DieRail", "300"); //Muratec requires this else it doesn't fit
                    Elem("DieBlock");
                    Elem("Spacer");
                }
            }
        }
    }

    void GenerateBendInfo()
    {
        int bendCount = mTech.BendCount;
        using (new Flux.Hex.XBlock(D, "BendingLine"))
        {
            for (var seqNo = 0; seqNo < bendCount; seqNo++)
            {
                var bend = mTech.Ops[seqNo];
                // One Line per X span; MultiBendNo here matches the MultiBendNo written in
                // BendingData for the same step.
                var spans = bend.XSpans;

                using (new Flux.Hex.XBlock(D, "LineUnit", "MultiBendNo", seqNo + 1))
                {
                    _ = Set("Amount", spans.Length);
                    for (var i = 0; i < spans.Length; i++)
                    {
                        using (new Flux.Hex.XBlock(D, "Line", "LineNo", i + 1))
                        {
                            var span = spans[i];

                            // A span from -200 to 300 with shift 1500 gives Position 1300 and
                            // Width 500.
                            Elem("Position", Math.Round(mShiftX + span.Min, 1));
                            Elem("Width", Math.Round(span.Max - span.Min, 1));
                        }
                    }
                }
            }
        }

        using (new Flux.Hex.XBlock(D, "Stopper"))
        {
            // mSolo marks which backgauge indices get a Forward value; it has a slot per
            // backgauge, and at least two slots.
            var mSolo = new int[Math.Max(2, mBGCount)];
            for (int i = 0; i < mBGCount; i++)
            {
                mSolo.Clear();
                mSolo[i] = 2; //Each backgauge is moved beyond zy plane.
            }
            var supportForward = mMC.Extra.SafeGet("OutputForwardForBG");
            // A comma-separated list of integers from the machine extras replaces the default
            // contents of mSolo.
            var mMask = supportForward.Split([','], StringSplitOptions.RemoveEmptyEntries);
            if (mMask.Length > 0)
            {
                mSolo.Clear();
                for (int i = 0; i < mMask.Length; i++)
                {
                    mSolo[i] = mMask[i].ToInt();
                }
            }
            for (int seqNo = 0; seqNo < bendCount; seqNo++)
            {
                BendOp op = mTech.Ops[seqNo];

                using (new Flux.Hex.XBlock(D, "Position", "StepNo", seqNo + 1))
                {
                    for (int i = 0; i < mBGCount; i++)
                    {
                        // With exactly two backgauges they are numbered 2 and 3; otherwise 1 to
                        // mBGCount.
                        using (new Flux.Hex.XBlock(D, "Stopper", "StopperNo", mBGCount == 2 ? i + 2 : i + 1))
                        {
                            var ref0 = op.BGData[0].Position;
                            var pos = op.BGData[i].Position;
                            double forward = 0;

                            // With two backgauges only the second gets a Forward value; otherwise
                            // a gauge advances when its index appears as a value in mSolo.
                            bool advance = mBGCount == 2 ? (i == 1) : mSolo.Contains(i);

                            if (advance)
                            {
                                // Y offset of this gauge from gauge 0, e.g. ref0.Y 120 and pos.Y
                                // 135 give 15.
                                forward = (-1) * (ref0.Y - pos.Y);
                           }

                            Elem("Position", Math.Round(pos.X + mShiftX, 1));
                            // Height and Distance come from gauge 0 for every stopper; only
                            // Position uses this gauge's own X.
                            Elem("Height", Math.Round(ref0.Z - op.DieHeight, 1));
                            Elem("Distance", Math.Round(ref0.Y, 2));
                            forward = Math.Round(forward, 2);
                            // Forward is left out when it rounds to zero.
                            if (!mBHMachine && !forward.IsZero())
                                Elem("Forward", forward);
                        }
                    }
                }
            }
        }

        using (new Flux.Hex.XBlock(D, "BendingData"))
        {
            for (var seqNo = 0; seqNo < bendCount; seqNo++)
            {
                var bend = mTech.Ops[seqNo];
                using (new Flux.Hex.XBlock(D, "StepData", "StepNo", seqNo + 1))
                {
                    using (new Flux.Hex.XBlock(D, "Tool", "Amount", mTech.Setup.Clusters.Count))
                    {
                        int nCluster = 0;
                        // Every step lists stations 1 to the cluster count, whether or not ToolSet
                        // wrote them all.
                        mTech.Setup.Clusters.ForEach(_ => Elem("ToolStationNo", ++nCluster));
                    }

                    double bendAngle = Math.Round(bend.IntAngle, 2);
                    // A bend angle that rounds to about zero is replaced by the starting angle.
                    if (Math.Abs(bendAngle) < 1E-03) //0
                        bendAngle = Math.Round(bend.StartIntAngle, 2);

                    Elem("MultiBendNo", seqNo + 1);
                    Elem("BendingAngle", bendAngle);

                    if (bend.Method == "BumpBend")
                        using (new Flux.Hex.XBlock(D, "R-Bend"))
                        {
                            var radius = bend.Radius + mInfo.Thickness;
                            Elem("Size", Math.Round(radius, 1));
                            Elem("DimensionMethod", 1);
                            Elem("Pitch", Math.Round(radius, 2));
                            Elem("Times", bend.BumpSteps);
                            // The inner angle is split evenly over the bump steps.
                            Elem("BendAngle", Math.Round(bend.IntAngle / bend.BumpSteps, 2));
                            // Arc length of the bump zone: (Radius + Thickness) times ExtAngle in
                            // radians, e.g. 12 × 90° gives about 18.85.
                            var length = (bend.Radius + mInfo.Thickness) * bend.ExtAngle * Math.PI / 180;
                            Elem("Length", Math.Round(length, 2));
                        }

                    Elem("PullBack", Math.Round(bend.BGData[0].Retraction.Y, 2));

                    var BendDepthOption = mMC.Extra.SafeGet("IgnoreDepth");
                    // Depth is written only when the IgnoreDepth extra is exactly "0".
                    var doBending = BendDepthOption == "0";
                    if (doBending)
                    {
                        Elem("Depth", Math.Round(bend.BendPoint, 3));
                    }

                    // Half the bend deduction, rounded to two places.
                    var stretchlength = Math.Round(bend.Deduction / 2, 2);
                    Elem("StretchLength", stretchlength);
                    Elem("UpperLimit", 0);
                }

                if (mTech.NCPictures)
                {
                    // Code file path without extension; recomputed on each step.
                    mImgFile = Path.Combine(Path.GetDirectoryName(mInfo.CodeFileName), Path.GetFileNameWithoutExtension(mInfo.CodeFileName));

                    for (int j = 0; j < 2; j++)
                    {
                        // Suffix is the 1-based SeqNo in three digits plus a letter, 97 being 'a',
                        // e.g. SeqNo 4 gives "-005a.png" and "-005b.png".
                        string fn = mImgFile + $"-{bend.SeqNo + 1:D3}{(char)(j + 97)}.png";
                        var fig = bend.GetImage(256, 256, j, Color32.White, -60, -45, BendTech.EView.Default);
                        fig.Save(fn);
                    }
                }
            }
        }
    }

    #region Util functions
    void Elem(string key, object value) => D.PushPop(key, value);
    /// <summary>
    /// Writes an element with no value.
    /// </summary>
    void Elem(string elem) => D.Push(elem).Pop();
    Flux.Hex.XDoc Set(string attrib, object value) => D.Set(attrib, value);
    /// <summary>
    /// Returns at most length characters; shorter strings come back whole.
    /// </summary>
    static string LeftStr(string stTarget, int length)
    {
        if (length > stTarget.Length)
            return stTarget;
        else
            return stTarget.Substring(0, length);
    }
    #endregion
}
