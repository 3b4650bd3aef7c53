/*
 * Edits how the stock materials of a set of laser machines map to CAM pages, in a dialog with a
 * mapping tree on the left and a CAM page tree on the right. The constructor builds one heading
 * Mapping per machine and material, plus a row for each thickness and raw material, and
 * AssignPageMaps then fills their pages from each machine's stored PageMap or by search. Buttons
 * and double-clicks call the Do* methods with exec false to ask whether an action applies and with
 * exec true to run it; these set IsDirty when a mapping changes. CSV export and import move
 * mappings in and out, and Run saves a PageMap per machine after the dialog closes, but only if
 * IsDirty is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Dradetor.Controls;

namespace Dradetor
{
	public class MtlMappingDlg : PXWindow
	{
		/// <summary>
		/// Holds one parsed row of the mapping CSV. The public constructor only stores the path for
		/// GatherMapping, and the private one builds the row objects.
		/// </summary>
		class CSVMtlMapping
		{
			public CSVMtlMapping(string file) { mFile = file; }
			CSVMtlMapping() { }

			string mFile;

			/// <summary>
			/// Reads the first non-blank line as the header and every later non-blank line as a
			/// data row. It returns only rows whose machine name resolves through Machine.Get. A
			/// missing file gives an empty list. An exception is reported, and the rows read before
			/// it are still returned.
			/// </summary>
			public List<CSVMtlMapping> GatherMapping()
			{
				var list = new List<CSVMtlMapping>();
				if(!File.Exists(mFile)) return list;
				string[] cols = null;

				try
				{
					var lines = File.ReadAllLines(mFile);
					// Thickness columns are read in the current display unit and stored in
					// millimetres, the reverse of what ExportCSVCAMPages writes.
					var unit = PX.Settings.Env.Unit;
					for(int i = 0; i < lines.Length; i++)
					{
						if(lines[i].IsBlank()) continue;
						var ary = lines[i].Trim().SplitCSV();
						// Header names lose their spaces and are upper-cased, so "CAM Page" and
						// "CAMPage" both match the CAMPAGE case. Columns with any other name are
						// ignored.
						if(cols.IsBlank())
						{
							// any null columns are just skipped
							cols = ary.Select(x => x.Replace(" ", "").ToUpper()).ToArray();
							continue;
						}

						string mac = null, rm = null, mtl = "";
						string saltoe = "", camdesc = null;
						float thk = 0, camthk = 0;

						for(int j = 0; j < ary.Length; j++)
						{
							var sfld = ary[j].Trim().TrimDQ();
							switch(cols[j].ToUpper())
							{
							case "MACHINE":
								mac = sfld;
								break;
							case "MATERIAL":
								mtl = sfld;
								break;
							case "THICKNESS":
								// A value that does not parse leaves thk at 0 before conversion.
								float.TryParse(sfld, out thk);
								thk = thk.ToMM(unit);
								break;
							case "RAW-MATERIAL":
								rm = sfld;
								break;
							case "CAMMATERIAL":
								saltoe = sfld;
								break;
							case "CAMTHICKNESS":
								float.TryParse(sfld, out camthk);
								camthk = camthk.ToMM(unit);
								break;
							case "CAMPAGE":
								camdesc = sfld;
								break;
							}
						}
						// Rows whose machine name is unknown are dropped quietly.
						var machine = Machine.Get(mac);
						if(!machine.IsNull())
						{
							list.Add(new CSVMtlMapping() {
									Machine = machine,
									RM = rm,
									Material = mtl,
									Thickness = thk,
									CAMPageDesc = camdesc,
									CAMPageMtl = saltoe,
									CAMPageThickness = camthk
							});
						}
					}
				} catch(Exception e) { BA.Out(EOut.Everything, e.Message); }
				return list;
			}

			public string Material { get; private set; }
			public float Thickness { get; private set; }
			public string RM { get; private set; }
			public Machine Machine { get; private set; }

			public string CAMPageMtl { get; private set; }
			public float CAMPageThickness { get; private set; }
			public string CAMPageDesc { get; private set; }
		}
		/// <summary>
		/// Runs on a worker task. For each CSV row it finds the mapping row with the same machine,
		/// material, thickness and raw material. It then looks for the CAM page matching the row's
		/// CAM material, CAM thickness and page description. If no page matches, the mapping is
		/// cleared. If a page matches and differs from the current one, the mapping is pointed at
		/// it.
		/// </summary>
		bool DoImportCSVCAMPages(string filename)
		{
			var list = new CSVMtlMapping(filename).GatherMapping();
			var byMac = list.GroupBy(x => x.Machine);
			foreach(var byMacEntries in byMac)
			{
				var page = mRoot.Find(byMacEntries.Key);
				foreach(var entry in byMacEntries)
				{
					// Rows with no matching mapping are skipped, so a CSV cannot add new materials
					// or thicknesses.
					var map = mMapping.Where(x => x.Machine == byMacEntries.Key && entry.Thickness.EqThk(x.Thickness) && x.Material == entry.Material && x.RM.EqualsIC(entry.RM)).FirstOrDefault();
					if(map.IsNull()) continue;

					var camPage = PageNode.AllNodes.Where(x => x.Machine == entry.Machine && x.Material.EqualsIC(entry.CAMPageMtl) && x.Thickness.EqThk(entry.CAMPageThickness) && x.Desc.EqualsIC(entry.CAMPageDesc)).FirstOrDefault();
					if(camPage.IsNull())
					{
						if(!map.Page.IsNull())
						{
							map.Page = null;
							IsDirty = true;
						}
					}
					else if((map.Page.IsNull() ? false : map.Page.Material.EqualsIC(camPage.Material) && map.Page.Machine == camPage.Machine && map.Page.Thickness.EqThk(camPage.Thickness) && map.Page.Desc.EqualsIC(camPage.Desc)) == false)
					{
						var camPageRef = new PageRef() {
							Desc = entry.CAMPageDesc,
							Thickness = camPage.Thickness,
							DefaultRM = camPage.PageRef.DefaultRM,
						};
						if(!camPage.IsNull())
						{
							camPageRef.Material = camPage.MaterialID;
							camPageRef.ID = camPage.PageRef.ID;
						}
						// The node is looked up again in this machine's page tree by reference, so
						// the mapping holds the tree's own node and not the one from AllNodes.
						map.Page = page.Find(camPageRef);
						if(!map.Page.IsNull())
						{
							map.Page.IsSelected = true;
						}
						IsDirty = true;
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Asks for the CSV file and shows an indeterminate progress prompt while
		/// DoImportCSVCAMPages runs on a task. It returns false if the user cancels the file
		/// dialog, cancels the progress, or the import reports failure.
		/// </summary>
		bool ImportCSVCAMPages()
		{
			var fd = new FileDialog(FileDialog.Mode.OpenExisting, "PX.FactoryDlg.DoExportImportCAM.1") {
				// filter for importing import/export settings
				Filters = new string[] {
							"CSV Files|" + RawMaterialsCSV,
					}
			};
			if(!fd.Run(this)) return false;
			var progress = Hub.SetProgress(null, true);
			if(progress != null)
			{
				progress.IsIndeterminate = true;
				progress.Prompt = EGTag.ImportCAMPageMessage.XL();
			}
			try
			{
				var tsk = Task.Run(() => {
					var ok = DoImportCSVCAMPages(fd.FileName);
					// The progress is disposed on the UI thread once the work ends, and again in
					// the finally block.
					PX.Post(() => { progress?.Dispose(); });
					return ok;
				}, progress?.CT ?? CancellationToken.None);
				if(progress != null)
				{
					progress.IsOpen = true;
					if(progress.IsCancelled())
					{
						// A cancelled import waits for the task to end and keeps the dirty flag
						// it set for any assignments already made.
						tsk.ContinueWith(t => { }).Wait();
						return false;
					}
				}

				// GetResult blocks until the import ends and rethrows any exception from it.
				var ise = tsk.GetAwaiter().GetResult();
				if(!ise) return false;
				return true;
			}
			finally
			{
				progress?.Dispose();
			}
		}
		const string CamPageCSV = "CAMPages.csv";
		const string RawMaterialsCSV = "RawMaterialCAMPageMap.csv";
		/// <summary>
		/// Writes two files into a chosen folder. RawMaterialCAMPageMap.csv has one quoted line per
		/// thickness row, in the column layout GatherMapping reads back. CAMPages.csv lists every
		/// CAM page of each machine that is also a CutMachine.
		/// </summary>
		bool ExportCSVCAMPages()
		{
			var dlg = new System.Windows.Forms.FolderBrowserDialog {
						ShowNewFolderButton = true,
						SelectedPath = ""
			};
			dlg.ShowNewFolderButton = true;
			if(dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return false;

			if(!dlg.SelectedPath.IsDir()) return false;

			var outFileName = Path.Combine(dlg.SelectedPath, RawMaterialsCSV);
			// An existing mapping file is deleted before the new one is written. CAMPages.csv is
			// simply overwritten by WriteAllText.
			if(File.Exists(outFileName)) File.Delete(outFileName);
			var sb = new StringBuilder();
			// Machine	Material	Thickness	Raw-Material	CAMMaterial	CAMThickness	CAMPage
			sb.AppendLine("Machine,Material,Thickness,Raw-Material,CAMMaterial,CAMThickness,CAMPage");

			var group = new[] { "Machine", "Material" };
			foreach(var byMac in mMapping.GroupBy(x => PX.GetField(x, group[0])))
			{
				foreach(var byMtl in byMac.GroupBy(y => PX.GetField(y, group[1])))
				{
					foreach(var map in byMtl)
					{
						// Headings have no Parent and are left out; only thickness rows are
						// written. Rows with no page write empty CAM columns.
						if(map.Parent.IsNull()) continue;
						sb.Append($"\"{byMac.Key}\",\"{byMtl.Key}\",\"{map.Thickness.ToUnit(PX.Env.Unit)}\",\"{map.RM}\",\"{map.Page?.Material}\",\"{map.Page?.Thickness.ToUnit(PX.Env.Unit)}\",\"{map.Page?.Desc}\"").AppendLine();
					}
				}
			}
			File.WriteAllText(outFileName, sb.ToString());

			outFileName = Path.Combine(dlg.SelectedPath, CamPageCSV);
			var macs = mMapping.Select(x => x.Machine.ID).Distinct();
			sb.Clear();
			sb.AppendLine("Machine,CAMMaterial,CAMThickness,CAMPage");
			foreach(var mac in macs)
			{
				var pages = PageRef.GetPages(mac, false);
				var cut = CutMachine.Get(mac);
				if(cut.IsNull()) continue;

				foreach(var byMtl in pages.GroupBy(x => x.Material))
				{
					// CAM material IDs are 1-based positions in Material.MCAM. For example, ID 2
					// in the list ["Steel","Alu"] gives "Alu". IDs outside 1..Count are skipped.
					if(byMtl.Key < 1 || byMtl.Key > Material.MCAM.Count) continue;
					var mtl = Material.MCAM[byMtl.Key - 1];
					foreach(var page in byMtl)
					{
						sb.Append($"\"{cut.Name}\",\"{mtl}\",\"{page.Thickness.ToUnit(PX.Env.Unit)}\",\"{page.Desc}\"").AppendLine();
					}
				}
			}
			File.WriteAllText(outFileName, sb.ToString());
			return true;
		}

		/// <summary>
		/// Copies the mapped CAM page of each selected row into a new page keyed by the row's own
		/// machine, material, thickness and description, so the CAM data then matches the stock
		/// exactly. Selecting a heading takes its rows. Selecting a machine node takes the rows
		/// under all of its headings. In each case only rows whose OKToSave is true are used.
		/// </summary>
		bool DoRewriteMapAsPage(bool exec)
		{
			if(mSelected == null) return false;
			var map = mSelected.DataContext as Mapping;
			bool mapToRawMtl = PX.Settings.Cut.MapRawMaterialToMCAMMetal;
			var pages = new List<Mapping>();
			if(map != null)
			{
				CollectPages(map, pages);
			}
			else
			{
				foreach(TreeViewItem child in mSelected.Items)
				{
					var child_map = child.DataContext as Mapping;
					if(child_map != null)
					{
						CollectPages(child_map, pages);
					}
				}
			}
			if(pages.Count == 0) return false;
			if(!exec)
			{
				// In query mode the action is offered only when every collected row belongs to an
				// MCAM machine.
				if(pages.All(x => x.Machine.IsMCAM)) return true;
				return false;
			}

			// One CAM machine is loaded, for the first row. All rows here come from one machine
			// node of the tree.
			var cr = MCAM.LoadMachine(mRoot.LaserDB, pages.First().Machine.ID);
			if(cr == null) return false;

			// add new pages
			Mapping first = null;
			foreach(var src in pages)
			{
				string metal = mapToRawMtl ? src.RM : src.Material;
				// FindIndex + 1 turns the name into a 1-based material ID. A name that is not
				// found gives 0, so it is appended, given ID Count, and flagged for saving through
				// SaveMaterials in Run.
				var mat = Material.MCAM.FindIndex(x => x.EqualsIC(metal)) + 1;
				if(mat <= 0)
				{
					Material.MCAM.Add(metal);
					mat = Material.MCAM.Count;
					SaveMaterials = true;
				}

				string desc = src.Page.PageRef.Desc;
				// When rows differ only by raw material, the raw material goes into the
				// description. For example, desc "Fine" with RM "304" becomes "Fine(304)". A desc
				// already ending in "(304)" stays as it is, and a blank desc becomes "304".
				if(!mapToRawMtl && src.UseRM)
				{
					if(desc.IsBlank())
					{
						desc = src.RM;
					}
					else
					{
						var sfx = '(' + src.RM + ')';
						if(!desc.EndsWithIC(sfx)) desc += sfx;
					}
				}

				var pgs = cr.CopyTo(src.Page.PageRef, (src.Machine.ID, mat, src.Thickness, desc));
				var page = mRoot.Find(src.Machine);
				if(page == null) return false;
				page.AddPages(pgs);

				var fpg = page.Find(pgs[0]);
				if(fpg != null)
				{
					// A heading with no page takes the material node of the newly created page.
					if(src.Parent != null && src.Parent.Page == null)
					{
						src.Parent.Page = page.Find(fpg.MaterialID);
					}
					src.Page = fpg;
					fpg.IsSelected = true;
					if(first == null) first = src;
				}
			}

			if(first == null) return false;
			// When the heading itself was selected, it is expanded so the new assignments are
			// visible.
			if(map == first.Parent)
			{
				mSelected.IsExpanded = mSelected.IsSelected = true;
			}
			// match only filtered children even if they are only some
			map = first.Parent;
			// The heading is moved to the new material only if every mapped row under it now uses
			// that material. Row labels are refreshed because their arrow suffix is computed from
			// the parent's page material.
			if(map.Page != null && map.Page.MaterialID != first.Page.MaterialID)
			{
				if(map.Children.Where(x => x.Page != null).All(x => x.Page.MaterialID == first.Page.MaterialID))
				{
					var mpage = mRoot.Find(first.Machine);
					map.Page = mpage.Find(first.Page.MaterialID);
					map.Children.Where(x => x.Page != null).ForEach(x => x.UpdateLabel());
					map.Page.IsSelected = true;
				}
			}
			IsDirty = true;
			return true;
		}
		// remove an existing relationship
		bool DoUnassignMap(bool exec)
		{
			var map = mSelected?.DataContext as Mapping;
			if(map == null) return false;
			if(!exec) return map.Page != null;
			map.Page = null;
			IsDirty = true;
			return true;
		}
		/// <summary>
		/// Fills pages for headings and their rows and returns whether any page changed. With
		/// onlycheck it changes nothing. It ignores stored maps and returns true as soon as a
		/// heading or row without a page would get one. fudge is passed through to the thickness
		/// search.
		/// </summary>
		bool AssignPageMaps(bool fudge, bool onlycheck = false)
		{
			bool frun = false;
			bool mapToRawMtl = PX.Settings.Cut.MapRawMaterialToMCAMMetal;
			var macs = mMapping.GroupBy(x => x.Machine);
			foreach(var byMac in macs)
			{
				var mac = byMac.Key;
				var root = mRoot.Find(mac);
				var pageMap = PageMap.GetFor(mac.ID); // load current map
				if(onlycheck)
				{
					pageMap = null;
				}
				foreach(var rm in byMac)
				{
					// mMapping holds both headings and rows. Rows are skipped here and handled
					// below through each heading's Children.
					if(rm.Thickness > 0) continue;
					// find material mapping
					var mtlMap = pageMap?.Find(rm.Material);
					// mCAMMtls has "" at index 0, so a stored 1-based material ID indexes it
					// directly.
					var mtlMapName = mtlMap != null ? mCAMMtls[mtlMap.Page.Material] : rm.Material;

					// attempt to use pagemap, default to existing mapping, or search as last resort
					var tmpMtlPage = rm.Page ?? (root?.Find(mtlMapName));

					if(onlycheck)
					{
						if(rm.Page == null && tmpMtlPage != null) return true;
					}
					else
					{
						frun |= rm.Page != tmpMtlPage;
						rm.Page = tmpMtlPage;
					}

					if(rm.Children == null) continue;

					// Manage grandchildren
					foreach(var mtl in rm.Children)
					{
						PageNode tmpThkPage = null;
						// Two tries per row. In the first try, when raw materials map to CAM
						// metals, the search uses the page of the raw material's CAM metal and no
						// RM filter. Otherwise the first try uses the heading's page, filtered by
						// RM when UseRM is set. The second try uses whichever of these was not
						// used first. The loop stops at the first page found.
						for(int j = 0; j <= 1; j++)
						{
							string rmName = !mtl.UseRM ? null : mtl.RM;
							PageNode mtlPage = tmpMtlPage;
							if((mapToRawMtl && j == 0) || (!mapToRawMtl && j == 1))
							{
								var mat = Material.MCAM.IndexOf(mtl.RM) + 1;
								mtlPage = root.Find(mat);
								rmName = null;
							}

							// A stored thickness entry takes priority over the thickness search.
							var pagemat = mtlMap?.Find(mtl.Thickness, mtl.RM);
							if(pagemat != null)
							{
								tmpThkPage = (mtlPage ?? root)?.Find(pagemat.Page);
							}
							else
							{
								tmpThkPage = mtlPage?.Find(mtl.Thickness, rmName, fudge);
							}

							if(tmpThkPage != null) break;
						}

						if(onlycheck)
						{
							if(mtl.Page != null || tmpThkPage == null) continue;
							return true;
						}

						frun |= mtl.Page != tmpThkPage;
						mtl.Page = tmpThkPage;
					}
				}
			}
			if(!onlycheck)
			{
				// In check mode IsDirty is left untouched.
				IsDirty |= frun;
			}
			return frun;
		}
			#region DLG_FNS
			// action from the buttons
		bool DoAssignMap(bool exec)
		{
			var src = mPageTree.SelectedItem as PageNode;
			var map = mSelected?.DataContext as Mapping;
			if(src == null || map == null) return false;

			if(!exec)
			{
				// A raw-material page fits only a thickness row and any other page only a heading;
				// mixing kinds is refused.
				if((src.Kind == PageNode.EKind.RawMaterial) != (map.Thickness > 0)) return false;
				// Reassigning the same page, or a page of another machine, is refused.
				if(map.Page == mPageTree.SelectedItem) return false;
				if(map.Machine != src.Machine) return false;
				return true;
			}

			map.Page = mPageTree.SelectedItem as PageNode;
			mSelected.IsExpanded = true;
			if(exec) IsDirty = true;
			return false;
		}
		void OnMapDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if(!DoAssignMap(false)) return;
			DoAssignMap(true);
		}
		/// <summary>
		/// A heading contributes its children whose OKToSave is true. A row contributes itself only
		/// if its own OKToSave is true.
		/// </summary>
		static void CollectPages(Mapping map, List<Mapping> pages)
		{
			if(map.Thickness == 0)
			{
				pages.AddRange(map.Children.Where(x => x.OKToSave));
				return;
			}
			if(map.OKToSave) pages.Add(map);
		}
		/// <summary>
		/// A query runs the check-only pass, so the Auto button is enabled only while some empty
		/// mapping could be filled. Running it assigns with fudge on.
		/// </summary>
		bool DoAutoAssignMap(bool exec) => AssignPageMaps(true, !exec);

		bool DoResetMap(bool exec)
		{
			if(exec)
			{
				var title = EGTag._Factory_Reset_.XL().TrimEnd('.');
				var msg = EGTag.CAMPageAsk.XL();
				if(!MsgBox.Ask(title, msg, null)) return false;
				// Stored maps for every machine are removed and all pages are cleared before a
				// fresh search without fudge. IsDirty is then reset, so Run writes no maps unless
				// a later edit sets it again.
				mRoot.Machines.ForEach(mc => { PageMap.Remove(mc.ID); });
				mMapping.ForEach(x => x.Page = null);
				AssignPageMaps(false);
				IsDirty = false;
			}
			return true;
		}
		bool DoExportImport(bool exec)
		{
			if(!exec) return true;
			// A pick of 0 means the choice was dismissed.
			var mode = UI.PickOne(new[] { EGTag.ExportCAMPages, EGTag.ImportCAMPages });
			if(mode == 0) return false;
			if(mode == EGTag.ExportCAMPages) return ExportCSVCAMPages();
			if(mode == EGTag.ImportCAMPages) return ImportCSVCAMPages();
			return true;
		}
		#endregion
		/// <summary>
		/// One node of the mapping tree. With Thickness 0 it is a material heading whose Children
		/// are rows. Otherwise it is a row for one thickness and raw material under Parent.
		/// </summary>
		private class Mapping : Notifiable
		{
			public Machine Machine;
			public string Material;
			public float Thickness;
			public string RM;
			public List<Mapping> Children;
			public Mapping Parent { get; set; }

			private PageNode mPage;
			public PageNode Page
			{
				get { return mPage; }
				set
				{
					// The old page's handler is removed before replacing the page, so a deleted or
					// relabelled page no longer affects this mapping.
					if(mPage == value) return;
					if(mPage != null)
						mPage.PropertyChanged -= OnPagePropertyChanged;
					var omat = mPage?.MaterialID;
					mPage = value;
					if(!Children.IsBlank())
					{
						// If Parent page changes, and the child also had the same old Page mapping, then update it
						if(value == null) Children.ForEach(x => { x.Page = null; });
						else Children.Where(x => x.Page == null || x.Page.MaterialID == omat).ForEach(x => x.Page = mPage?.Find(x.Thickness, null, false));
					}
					if(mPage != null)
						mPage.PropertyChanged += OnPagePropertyChanged;
					// The state change is passed up through Parent, so the heading's colour
					// follows its rows.
					StateChanged();
					Changed("Label");
				}
			}

			public string Label
			{
				get
				{
					// The label shows the thickness for a row or the material for a heading, then
					// the RM in backticks, and then an arrow to the page only where the page
					// differs. For example, a row of 3 with RM X mapped to a Steel page of 2.5,
					// under a heading on another material, shows "3 `X` → Steel, 2.5".
					var str = Thickness > 0 ? Thickness.ToSThk() ?? "" : Material;
					if(!RM.IsBlank())
						str += $"  `{RM}`";

					if(mPage != null)
					{
						string suffix = "";
						if(Thickness == 0)
						{
							if(!mPage.Material.EqualsIC(Material)) suffix = mPage.Material;
						}
						else
						{
							var mtl = Parent.Page?.Material;
							if(!mPage.Material.EqualsIC(mtl) && !mPage.Material.EqualsIC(RM)) suffix = mPage.Material;
							if(!suffix.IsBlank() || mPage.Thickness.EqThk(Thickness) == false)
							{
								if(!suffix.IsBlank()) suffix += ", ";
								suffix += mPage.Thickness.ToUnit().ToString();
							}
						}
						if(!suffix.IsBlank()) str += $"  {'\u2192'}  " + suffix;
					}
					return str;
				}
			}

			/// <summary>
			/// The value indexes MapState's colours. A row is 0 when it has no page and 2 when it
			/// has one. A heading whose rows are all mapped is 2, even without a page. A heading
			/// with some rows unmapped is 1. A heading with all rows unmapped is 1 if it has a page
			/// and 0 if not.
			/// </summary>
			public int State
			{
				get
				{
					if(Page == null && Children.IsBlank()) return 0;
					if(Children != null)
					{
						if(Children.Any(x => x.State == 0))
						{
							if(Children.All(x => x.State == 0)) return Page != null ? 1 : 0;
							return 1;
						}
					}
					return 2;
				}
			}

			/// <summary>
			/// True when this mapping differs from what a plain name and thickness search would
			/// give, and so must be stored in the PageMap. A row with no page is never true, which
			/// is why Run can read rm.Page for every saved row.
			/// </summary>
			public bool OKToSave
			{
				get
				{
					bool dirty = false;
					if(Thickness == 0)
					{
						if(Page != null)
							dirty = !Material.EqualsIC(Page.Material);
					}
					else if(Page != null)
					{
						var mapToRawMtl = PX.Settings.Cut.MapRawMaterialToMCAMMetal;
						// With raw-material mapping, the page must match the RM and the thickness.
						// Otherwise it must match the parent page's material ID and the thickness.
						dirty = mapToRawMtl ? !RM.EqualsIC(Page.Material) || !Thickness.EqThk(Page.Thickness) : Parent.Page?.MaterialID != Page.MaterialID || !Thickness.EqThk(Page.Thickness);
						if(!dirty && !mapToRawMtl)
						{
							// A page whose description is the RM, or ends with "(RM)", counts as
							// matched. Otherwise it counts only when the page uses its description
							// or the row uses RM, and the description is not blank.
							dirty = !RM.EqualsIC(Page.Desc)  && Page.Desc?.EndsWithIC('(' + RM + ')') != true;
							if(dirty)
							{
								dirty = Page.UsePageDesc || UseRM ? !Page.Desc.IsBlank() : false;
							}
						}
					}
					if(!dirty && !Children.IsBlank())
					{
						// A heading also needs saving when any of its rows does.
						dirty = Children.Any(x => x.OKToSave);
					}
					return dirty;
				}
			}
			public bool UseRM { get; internal set; }

			void StateChanged()
			{
				Changed("State");
				Parent?.StateChanged();
			}
			void OnPagePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				// A deleted page clears this mapping, and for a heading that clears its rows too.
				if(e.PropertyName == "Deleted") Page = null;
				else if(e.PropertyName == "Label") Changed("Label");
			}
			internal void UpdateLabel() => Changed("Label");
			public override string ToString() { return Label; }
		}
		string mSearchText = "";
		bool SaveMaterials;
		readonly PageRoot mRoot;
		TreeViewItem mSelected;
		readonly TreeView mTree = new TreeView() { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = Geo.Thk(0, 0, 24, 0) };
		readonly TreeView mPageTree = new PXTree() { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = Geo.Thk(24, 0, 24, 0) };
		PXSearchBox mSearchBox = new PXSearchBox() { Width = 150, BorderThickness = Geo.Thk(1), Margin = Geo.Thk(20, 0, 28, 0), Height = 23 }.Set(HorizontalAlignment.Right);
		PXSearchBox mCAMPageSearchBox = new PXSearchBox() { Width = 150, BorderThickness = Geo.Thk(1), Margin = Geo.Thk(20, 0, 28, 0), Height = 23 }.Set(HorizontalAlignment.Right);
		/// <summary>
		/// Distinct (material, thickness, raw material) triples from all sheets, sorted by material
		/// and then thickness. FillPageMaps relies on equal thicknesses being next to each other.
		/// </summary>
		readonly List<(string, float, string)> mRawMtls; // mtl, thk, rm
		readonly List<Mapping> mMapping;
		/// <summary>
		/// CAM material names shifted by one, with "" at index 0, to match 1-based material IDs.
		/// </summary>
		readonly List<string> mCAMMtls;
		bool IsDirty;

		public MtlMappingDlg(Machine[] macs)
		{
			// With no machines given, every available laser machine is used.
			if(macs.IsBlank())
			{
				macs = Machine.Available.Where(x => x.IsLaser()).ToArray();
			}

			Init(EGTag.tMappingDescriptions.XL(), PXWindow.EFlag.Default, Vault.GetPermissions(EFactoryData.Materials), null);

			mRoot = new PageRoot(macs);
			mRawMtls = Sheet.All.OrderBy(a => a.Material).ThenBy(a => a.Thickness).Select(x => (x.Material, x.Thickness, x.RM)).Distinct().ToList();

			void OnMouseDoubleClick(object sender, MouseButtonEventArgs h)
			{
				// select Page Tree item
				if(!DoAssignMap(false)) return;
				DoAssignMap(true);
			}

			// populate mapping
			mMapping = new List<Mapping>();
			mCAMMtls = new List<string>();
			// The placeholder at index 0 keeps names aligned with the 1-based material IDs used by
			// PageMap and PageNode.
			mCAMMtls.Add("");
			mCAMMtls.AddRange(Material.MCAM);
			// Mappings and their pages must exist before MakeTree binds the tree items to them.
			FillPageMaps();

			MaxHeight = PX.ScreenHeight - 100;

			var root = new DockPanel();
			Panel.Add(root);
			var hdr = new DockPanel().SetMargin(0, 0, 0, 2);
			root.Add(hdr, Dock.Top);
			hdr.Add(UI.MakeLabel(EGTag.Materials).SetMargin(5, 0, 0, 0).SetWeight(FontWeights.SemiBold));
			mSearchBox.TextBox.Prompt = EGTag.Search;
			mSearchBox.Background = FBrush.CtrlBgrd;
			mSearchBox.TextBox.DataBind(TextBox.TextProperty, "SearchText", this);
			hdr.Add(mSearchBox, Dock.Right);
			MakeTree();
			root.Add(mTree, Dock.Top);

			Panel.Add(new StackPanel().SetMargin(0, 26)
				.Add(UI.MakeButton(EGTag.Assign, false).SetCommand(DoAssignMap))
				.Add(UI.MakeButton(EGTag.Unassign, false).SetCommand(DoUnassignMap))
				.Add(UI.MakeButton(EGTag.RewritePages, false).SetCommand(DoRewriteMapAsPage))
				.Add(UI.MakeButton(EGTag.Auto, false).SetCommand(DoAutoAssignMap).SetMargin(0, 24, 0, 0))
				.Add(UI.MakeButton(EGTag._Factory_Reset_, false).SetCommand(DoResetMap))
				.Add(UI.MakeButton(EGTag.ExportImportCAMPage, false).SetCommand(DoExportImport)));

			var root2 = new DockPanel();
			Panel.Add(root2, Dock.Right);
			var hdr2 = new StackPanel { Orientation = Orientation.Horizontal };
			hdr2.Add(UI.MakeLabel(EGTag.CAMPages).SetMargin(26, 0, 0, 0).SetWeight(FontWeights.SemiBold));
			hdr2.Add(mCAMPageSearchBox);
			mCAMPageSearchBox.TextBox.Prompt = EGTag.Search;
			mCAMPageSearchBox.Background = FBrush.CtrlBgrd;
			root2.Add(hdr2, Dock.Top);
			var btns2 = new StackPanel()
			.Add(UI.MakeButton(EGTag.EditPage, false).SetCommand(mRoot.DoEdit))
			.Add(UI.MakeButton(EGTag.CopyPage, false).SetCommand(mRoot.DoCopy))
			.Add(UI.MakeButton(EGTag.RemovePage, false).SetCommand(mRoot.DoRemove));
			btns2.SetMargin(4, 8);
			root2.Add(btns2, Dock.Bottom);
			root2.Add(mPageTree, Dock.Top);
			mPageTree.DataContext = mRoot;
			// The CAM page search box binds to the first page node's SearchText, not to the
			// dialog's.
			mCAMPageSearchBox.TextBox.DataBind(TextBox.TextProperty, "SearchText", mRoot.Children?.OfType<PageNode>().FirstOrDefault());

			mTree.MouseDoubleClick += OnMouseDoubleClick;
			mPageTree.MouseDoubleClick += OnMouseDoubleClick;
			// Reset last, so the automatic assignment made during construction does not count as
			// an edit.
			IsDirty = false;
		}
		/// <summary>
		/// For each machine and each material, adds a heading and then its rows to mMapping in that
		/// order. MakeTree and Run depend on this order, because they take the first mapping of
		/// each material group as its heading.
		/// </summary>
		void FillPageMaps()
		{
			foreach(var mac in mRoot.Machines)
			{
				foreach(var mtls in mRawMtls.GroupBy(x => x.Item1))
				{
					var mtlMap = new Mapping() { Material = mtls.Key, Machine = mac, Children = new List<Mapping>() };
					mMapping.Add(mtlMap);
					Mapping last = null;
					foreach(var rm in mtls)
					{
						var map = new Mapping() { Material = mtls.Key, Machine = mac, Thickness = rm.Item2, RM = rm.Item3 };
						// UseRM is set on every row of a non-MCAM machine. On an MCAM machine it
						// is set when a row has the same thickness as the row before it. For
						// example, Steel 2 with RM A followed by Steel 2 with RM B flags both
						// rows.
						if(!mac.IsMCAM || (last != null && last != map && last.Thickness == map.Thickness))
						{
							map.UseRM = true;
							if(last != null) last.UseRM = true;
						}

						mMapping.Add(map);
						map.Parent = mtlMap;
						mtlMap.Children.Add(map);
						last = map;
					}
				}
			}
			// Stored maps are applied here, so the tree opens showing the saved state.
			AssignPageMaps(false);
		}
		public string SearchText
		{
			get => mSearchText;
			set
			{
				if(value == mSearchText) return;
				mSearchText = value;
				// Typing rebuilds the tree only after a 500 ms pause; Enter in KeyWatch cancels
				// the wait and rebuilds at once.
				Act.Delay(MakeTree, 500);
			}
		}
		/// <summary>
		/// Rebuilds the mapping tree as machine, then material heading, then rows, filtered by the
		/// search text.
		/// </summary>
		void MakeTree()
		{
			mTree.Items.Clear();
			var group = new[] { "Machine", "Material" };

			var term = SearchText.Trim();
			IEnumerable<Mapping> mapS = mMapping;
			if(!term.IsBlank())
			{
				// Headings always pass this step. A row passes when the text "material thickness
				// rm" contains the term, ignoring case. For example, "304" keeps the row "Steel 2
				// 304".
				mapS = mapS.Select(x => ($"{x.Material} {x.Thickness.ToSThk()} {x.RM}", x)).Where(x => x.Item2.Children?.Count > 0 || x.Item1.ContainsIC(term)).Select(x => x.Item2);
				var parents = mapS.Where(x => x.Children == null).Select(x => x.Parent).Distinct().ToList();
				// A heading is then kept only if at least one of its rows matched.
				mapS = mapS.Where(x => x.Children == null || parents.Contains(x));
			}
			foreach(var byMac in mapS.GroupBy(x => PX.GetField(x, group[0])))
			{
				var titem = new TreeViewItem() { Header = byMac.Key, IsExpanded = true };
				mTree.Items.Add(titem);
				titem.Tag = byMac.Key;
				foreach(var byMtl in byMac.GroupBy(y => PX.GetField(y, group[1])))
				{
					// The group's first mapping is its heading, because of the insertion order in
					// FillPageMaps.
					var mtl = byMtl.First();
					var stk = new StackPanel() { Orientation = Orientation.Horizontal };
					var imgpage = new MapState();
					stk.Add(imgpage);
					imgpage.DataBind(MapState.StateProperty, "State");
					// Material nodes start expanded only while a search is active, so the matches
					// can be seen.
					var item = new TreeViewItem() { IsExpanded = !term.IsBlank() };
					titem.Items.Add(item);
					FrameworkElement txt = new TextBlock().SetFont(Theme.EFont.ControlFont); txt.SetBinding(TextBlock.TextProperty, "Label");
					stk.Add(txt);
					item.Header = stk;
					item.DataContext = mtl;
					item.Collapsed += OnMtlExpanded;
					item.Expanded += OnMtlExpanded;
					foreach(var rms in byMtl)
					{
						if(rms.Thickness == 0) continue; // leave off heading line
						var rmstk = new StackPanel() { Orientation = Orientation.Horizontal };
						imgpage = new MapState();
						rmstk.Add(imgpage);
						imgpage.DataBind(MapState.StateProperty, "State");
						// Row labels go through the Markdown converter so the backticks around the
						// RM are rendered.
						txt = new ContentPresenter()
							.DataBind(ContentPresenter.ContentProperty, "Label", Markdown.Converter);
						rmstk.Add(txt);
						item.Items.Add(new TreeViewItem() { Header = rmstk, DataContext = rms });
					}

				}
			}
			// Choosing a mapping selects its page in the CAM tree. Clearing and then setting
			// IsSelected makes the page tree react even when that page was already selected.
			mTree.SelectedItemChanged += (s, e) => {
				// unsel prev one
				if(mSelected?.DataContext is PageNode pv) pv.IsSelected = false;
				// select matched one
				if(mTree.SelectedItem is TreeViewItem item)
				{
					mSelected = item;
					var oldMap = mSelected.DataContext as Mapping;
					if(oldMap != null && oldMap.Page != null)
					{
						if(oldMap.Page.IsSelected) oldMap.Page.IsExpanded = oldMap.Page.IsSelected = false;
						oldMap.Page.IsSelected = true;
						// A raw-material page is expanded. A heading's page is expanded only if
						// its tree item is open.
						oldMap.Page.IsExpanded = item.IsExpanded || oldMap.Page.Kind == PageNode.EKind.RawMaterial;
					}
				}
			};
			mPageTree.SelectedItemChanged += (s, e) => { mRoot.SelectedItem = mPageTree.SelectedItem as PageNode; };
		}
		// expanded/collapsed root node
		void OnMtlExpanded(object s, RoutedEventArgs e)
		{
			if(s is TreeViewItem tvi && tvi.DataContext is Mapping map && map.Page != null)
			{
				map.Page.IsExpanded = tvi.IsExpanded;
			}
		}
		protected override bool KeyWatch(Key key)
		{
			// Ctrl+F switches focus between the two search boxes. If focus is elsewhere, it goes
			// back to the focused text box or to the material search box.
			if(key == Key.F && UI.CtrlPressed)
			{
				var fcs = FocusManager.GetFocusedElement(this);
				if(Keyboard.FocusedElement == fcs)
				{
					if(fcs == mSearchBox.TextBox) mCAMPageSearchBox.SetFocus();
					else mSearchBox.SetFocus();
				}
				else
				{
					if(fcs is TextBox) fcs.Focus();
					else mSearchBox.SetFocus();
				}
				return true;
			}

			if(key == Key.Enter && !SearchText.IsBlank())
			{
				Act.Cancel(MakeTree);
				MakeTree();
				return true;
			}

			return base.KeyWatch(key);
		}
		/// <summary>
		/// Shows the dialog. Returns false on cancel, when there are no mappings, or when nothing
		/// changed. Otherwise it replaces each machine's stored PageMap with the headings, and
		/// their rows, whose OKToSave is true.
		/// </summary>
		public static bool Run(params Machine[] macs)
		{
			var dlg = new MtlMappingDlg(macs);
			PX.RunDialog(dlg);

			if(dlg.Cancelled || dlg.mMapping.IsBlank()) return false;
			// ok apply pages, and save if undo is persisting, then save settings in machine file
			dlg.mRoot.LaserDB?.ApplyChanges(dlg.SaveMaterials);

			if(!dlg.IsDirty) return false; // no save necessary
			var byMac = dlg.mMapping.GroupBy(x => x.Machine);
			foreach(var mac in byMac)
			{
				var pageMap = new PageMap();
				var byMtl = mac.GroupBy(x => x.Material);
				foreach(var mtl in byMtl)
				{
					var pmtl = mtl.First();
					if(pmtl.OKToSave)
					{
						var newMtl = new PageMap() { Material = pmtl.Material };
						if(pmtl.Page != null) // incase this is a new material, or old page is deleted
						{
							newMtl.Page = pmtl.Page.PageRef;
						}
						pageMap.Add(newMtl);
						foreach(var rm in pmtl.Children)
						{
							if(!rm.OKToSave) continue;
							newMtl.Add(new PageMap() { Material = rm.Material, Thickness = rm.Thickness, RM = rm.RM, Page = rm.Page.PageRef });
						}
					}
				}
				pageMap.SetPageMap(mac.Key.ID);
			}
			return true;
		}
		/// <summary>
		/// Small square that shows a mapping's State as red for 0, warning for 1 and green for 2.
		/// The value is bound to the mapping's State property.
		/// </summary>
		private class MapState : Border
		{
			public MapState()
			{
				Width = Height = 12;
				VerticalAlignment = System.Windows.VerticalAlignment.Center;
				HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
				Background = sBGcolors[State];
				this.SetMargin(2, 2, 5, 2);
				BorderThickness = Geo.Thk(1);
				BorderBrush = FBrush.CtrlBorder;
			}

			public int State
			{
				get { return (int)GetValue(StateProperty); }
				set { SetValue(StateProperty, value); }
			}

			private static void OnStateChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
			{
				if(!(d is MapState ctrl)) return;
				ctrl.Background = sBGcolors[(int)e.NewValue];
			}

			public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
				"State", typeof(int), typeof(MapState), new PropertyMetadata(0, OnStateChange));

			private static readonly Brush[] sBGcolors = new Brush[] { FBrush.CtrlErrBgrd, FBrush.WarnCell, Brushes.Green };
		}
	}
}
