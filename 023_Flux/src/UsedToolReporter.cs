/*
 * Writes a report folder for the parts that have bend data: one .fx file per part, part thumbnails
 * with parts.xml, and tool thumbnails with tools.xml. It can then launch the local TLRG executable
 * on that folder. Run sets the shared fields mDir and mParts, and every save method reads them, so
 * those methods work only after Run has set both. GatherTools merges the tool pieces mounted in
 * each bend setup into one list per tool. For each piece it keeps the largest quantity any single
 * setup needs, not a sum over all setups.
 */
namespace Flux
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    public class UsedToolReporter
    {
        /// <summary>
        /// Pairs one tool with its distinct catalog pieces, each carrying a quantity in Qty.
        /// </summary>
        private class ToolData
        {
            public BTool Tool;

            public List<BTool.CatalogPiece> Pieces = new List<BTool.CatalogPiece>();
        }

        private Part[] mParts;

        private string mDir;

        /// <summary>
        /// True only when the TLRG executable exists as a local file; Run does not check this
        /// before trying to start it.
        /// </summary>
        public static bool IsEnabled => BA.GetLocalFile("TLRG\\TLRG.exe").IsFile();

        public void Run(IEnumerable<Part> parts, bool runTLRG, string outputDir = null)
        {
            mDir = outputDir;
            // With no outputDir, a random number names a subfolder of the temp path.
            // CreateDirectory also succeeds on an existing folder, so a repeated number reuses
            // that folder.
            if (mDir == null)
            {
                Random random = new Random();
                mDir = Path.Combine(Path.GetTempPath(), random.Next(int.MaxValue).ToString());
            }

            Directory.CreateDirectory(mDir);
            // Parts without BendTech are dropped here, so later steps read BendTech without null
            // checks.
            mParts = parts.Where((Part a) => a.BendTech != null).ToArray();
            SaveFXFiles();
            SaveParts();
            SaveTools(GatherTools());
            if (runTLRG)
            {
                try
                {
                    // The folder is quoted so a path with spaces stays one argument; any failure
                    // to start the process is ignored.
                    Process.Start(BA.GetLocalFile("TLRG\\TLRG.exe"), "\"" + mDir + "\"");
                }
                catch
                {
                }
            }
        }

        private List<ToolData> GatherTools()
        {
            List<ToolData> tools = new List<ToolData>();
            foreach (BendSetup item in mParts.SelectMany((Part a) => a.BendTech.Setups))
            {
                // Counts pieces for this setup alone; they are merged into the overall list after
                // all of its mounts are read.
                List<ToolData> setupTools = new List<ToolData>();
                foreach (BendMount mount in item.Mounts)
                {
                    // Tools are matched with ==, so two mounts of the same tool in one setup add
                    // to one entry.
                    ToolData toolData = setupTools.FirstOrDefault((ToolData a) => a.Tool == mount.Tool);
                    if (toolData == null)
                    {
                        toolData = new ToolData
                        {
                            Tool = mount.Tool
                        };
                        setupTools.Add(toolData);
                    }

                    foreach (BTool.Piece p in mount.Pieces)
                    {
                        // Pieces are matched with EQ; -1 means this setup has not seen an equal
                        // piece yet, so a new entry is appended at the end.
                        int index = toolData.Pieces.IndexOf((BTool.CatalogPiece a) => p.EQ(a));
                        if (index == -1)
                        {
                            index = toolData.Pieces.Count;
                            BTool.CatalogPiece newPiece = new BTool.CatalogPiece
                            {
                                Kind = p.Kind,
                                WZGArt = p.WZGArt,
                                Length = p.Length,
                                Finish = p.Finish,
                                OrderNo = mount.Tool.CatalogSet.FirstOrDefault((BTool.CatalogPiece a) => p.EQ(a)).OrderNo
                            };
                            toolData.Pieces.Add(newPiece);
                        }

                        // The entry is read out, incremented and stored back, so the count reaches
                        // the list even if CatalogPiece is a value type.
                        BTool.CatalogPiece entry = toolData.Pieces[index];
                        entry.Qty++;
                        toolData.Pieces[index] = entry;
                    }
                }

                foreach (ToolData setupTool in setupTools)
                {
                    ToolData merged = tools.FirstOrDefault((ToolData a) => a.Tool == setupTool.Tool);
                    if (merged == null)
                    {
                        // The first setup that uses a tool supplies its entry directly; later
                        // setups only merge into it.
                        tools.Add(setupTool);
                        continue;
                    }

                    foreach (BTool.CatalogPiece cp in setupTool.Pieces)
                    {
                        int pieceIndex = merged.Pieces.IndexOf((BTool.CatalogPiece a) => a.EQ(cp));
                        if (pieceIndex == -1)
                        {
                            merged.Pieces.Add(cp);
                            continue;
                        }

                        BTool.CatalogPiece item5 = merged.Pieces[pieceIndex];
                        // The merged quantity is the most any one setup needs: if one setup uses 2
                        // of a piece and another uses 3, the result is 3, not 5.
                        item5.Qty = Math.Max(cp.Qty, item5.Qty);
                        merged.Pieces[pieceIndex] = item5;
                    }
                }
            }

            // Tools are sorted by kind and then name; each tool's pieces are sorted longest first,
            // then by WZGArt.
            tools = (from a in tools
                    orderby a.Tool.Kind, a.Tool.Name
                    select a).ToList();
            foreach (ToolData item6 in tools)
            {
                item6.Pieces = (from a in item6.Pieces
                                orderby a.Length descending, a.WZGArt
                                select a).ToList();
            }

            return tools;
        }

        private void SaveFXFiles()
        {
            string path = System.IO.Path.Combine(mDir, "fx");
            Directory.CreateDirectory(path);
            foreach (Part part in mParts)
            {
                // Files are named by DisplayName, so parts that share a display name overwrite
                // each other's file.
                part.SaveFX(System.IO.Path.Combine(path, part.DisplayName + ".fx"), ESaveFX.Default);
            }
        }

        private void SaveParts()
        {
            Hex.XDoc xDoc = Hex.XDoc.Make().Push("Parts");
            string path = System.IO.Path.Combine(mDir, "part");
            Directory.CreateDirectory(path);
            foreach (Part part in mParts)
            {
                string path2 = System.IO.Path.Combine(path, part.DisplayName + ".png");
                // Renders a 256 by 256 thumbnail on a transparent background, named by the part's
                // display name.
                part.Model.GetThumbnail(Color32.Transparent, 256, 256, -60, 45).Save(path2);
                xDoc.Push("Part");
                xDoc.Set("Name", part.DisplayName);
                xDoc.Set("Size", part.Model.Bound.Size.ToS(0)).Set("BendCount", part.BendTech.Ops.Count);
                foreach (BendOp op in part.BendTech.Ops)
                {
                    // A bend with no used punch or die writes an empty name.
                    string v = op.UsedPunch?.Name ?? "";
                    string v2 = op.UsedDie?.Name ?? "";
                    xDoc.Push("Bend").Set("Kind", op.Kind).Set("Angle", op.IntAngle.R2D().ToS(2))
                        .Set("Radius", op.Radius.ToS(2));
                    xDoc.Set("Punch", v).Set("Die", v2);
                    EBStatus state = op.State;
                    // Each of the 64 bits of State is tested separately, so every set flag becomes
                    // its own element.
                    for (int j = 0; j < 64; j++)
                    {
                        EBStatus eBStatus = (EBStatus)(1L << j);
                        if ((state & eBStatus) == 0)
                        {
                            continue;
                        }

                        // The flag name is mapped to the FBoost.E member with the same name; flags
                        // without a match are reported as Other.
                        if (!Enum.TryParse<FBoost.E>(eBStatus.ToString(), out var result))
                        {
                            result = FBoost.E.Other;
                        }

                        // Flags inside AllWarnings are written as Warning and all others as Error.
                        // The text gets the bend number as SeqNo + 1, so it is 1-based.
                        if ((eBStatus & EBStatus.AllWarnings) != 0)
                        {
                            xDoc.Push("Warning").Set("Code", result.ToString()).Set("Text", result.XL((object)(op.SeqNo + 1)))
                                .Pop();
                        }
                        else
                        {
                            xDoc.Push("Error").Set("Code", result.ToString()).Set("Text", result.XL((object)(op.SeqNo + 1)))
                                .Pop();
                        }
                    }

                    // Closes Bend; the later Pops close Part and then the Parts root, before the
                    // XML is written.
                    xDoc.Pop();
                }

                xDoc.Pop();
            }

            xDoc.Pop();
            File.WriteAllText(System.IO.Path.Combine(path, "parts.xml"), xDoc.ToString());
        }

        private void SaveTools(List<ToolData> tools)
        {
            string toolDir = System.IO.Path.Combine(mDir, "tool");
            Directory.CreateDirectory(toolDir);
            Hex.XDoc xDoc = Hex.XDoc.Make().Push("Tools");
            for (int i = 0; i < tools.Count; i++)
            {
                ToolData toolData = tools[i];
                BTool tool = toolData.Tool;
                // Pieces sums the quantities and TotalLength sums quantity times length. For
                // example, 2 pieces of 100 plus 1 of 50 give Pieces 3 and TotalLength 250.
                int value = toolData.Pieces.Sum((BTool.CatalogPiece p) => p.Qty);
                float value2 = toolData.Pieces.Sum((BTool.CatalogPiece p) => (float)p.Qty * p.Length);
                // Index numbers tools from 1, in the sorted order from GatherTools.
                xDoc.Push("Tool").Set("Index", i + 1)
                    .Set("Name", tool.Name)
                    .Set("TotalLength", value2);
                xDoc.Set("Pieces", value).Set("OrderNo", tool.OrderNo);
                xDoc.Push("Pieces");
                for (int j = 0; j < toolData.Pieces.Count; j++)
                {
                    BTool.CatalogPiece catalogPiece = toolData.Pieces[j];
                    xDoc.Push("Piece").Set("Index", j + 1).Set("Length", catalogPiece.Length)
                        .Set("WZGArt", catalogPiece.WZGArt);
                    xDoc.Set("Qty", catalogPiece.Qty).Set("OrderNo", catalogPiece.OrderNo).Pop();
                }

                // Closes the Pieces element and then the Tool element.
                xDoc.Pop().Pop();
                // The image is named by the tool's order number, so tools that share one overwrite
                // each other's thumbnail.
                string path = System.IO.Path.Combine(toolDir, tool.OrderNo + ".png");
                Drawing2 dwg = new Drawing2();
                // The tool's outline polylines are copied into a 2D drawing, which is rendered at
                // 256 by 256.
                tool.Shape.ForEach(delegate (Pline s)
                {
                    dwg.Add(s);
                });
                dwg.RenderThumbnail(Color32.Transparent, 256, 256).Save(path);
            }

            xDoc.Pop();
            File.WriteAllText(System.IO.Path.Combine(toolDir, "tools.xml"), xDoc.ToString());
        }
    }
}
