/*
 * Holds the map from ESelect selectors to the database field names used by the selection search
 * guide, together with Part extensions that apply a material or a customer. It also has checks
 * that decide whether a batch of parts may take such a change, and a helper that lets the user
 * pick one part. ApplyCustomer saves the part itself, while ApplyMaterial only sets properties.
 * The CanChange checks return false for null or empty input, and CanChangeRawmaterial may ask the
 * user.
 */
using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Dradetor
{
   static partial class ItemUIUtils
   {
      /// <summary>
      /// Several selectors share one field: PartMaterial and PartMaterial2 both map to Parts.RM,
      /// and StateNot and PartState both map to Documents.StateID.
      /// </summary>
      static readonly Dictionary<ESelect, string> sSearchFields = new()
      {
         [ESelect.RMNot]               = "Layouts.RM",
         [ESelect.MachineNot]          = "Layouts.MachineID",
         [ESelect.StateNot]            = "Documents.StateID",
         [ESelect.Sheet]               = "Layouts.SheetID",
         [ESelect.Priority]            = "Layouts.Priority",

         [ESelect.PartMaterial]        = "Parts.RM",
         [ESelect.PartState]           = "Documents.StateID",
         [ESelect.PartBendCount]       = "Parts.BendCount",
         [ESelect.PartJob]             = "Jobs.JobNumber",
         [ESelect.PartJobRef]          = "Jobs.JobRef",
         [ESelect.PartJobCustomer]     = "Jobs.Customer",

         [ESelect.JobItemPriority]     = "JobItems.Priority",
         [ESelect.JobItemDueDate]      = "JobItems.DueDate",

         [ESelect.LayoutLTTPage]       = "Layouts.LTTPage",

         [ESelect.JobCustomer]         = "Jobs.Customer",
         [ESelect.JobPart]             = "Jobs.Part",

         [ESelect.LayoutPart]          = "Layouts.Part",

         [ESelect.PartGrain]           = "Parts.Grain",
         [ESelect.LayoutGrain]         = "Layouts.Grain",
         [ESelect.LayoutDirty]         = "Layouts.Dirty",

         [ESelect.LayoutHasTwinline]   = "Layouts.HasTwinline",
         [ESelect.PartCanTwinline]     = "Parts.CanTwinline",
         [ESelect.LayoutRemnantState]  = "Layouts.RemnantState",
         [ESelect.PartCustomer]        = "Parts.Customer",
         [ESelect.PartUserEdited]      = "Documents.UserEdited",
         [ESelect.PartMaterial2]       = "Parts.RM",
      };

      /// <summary>
      /// These fields are used directly by the tooling guide and by the extra guides that
      /// ApplySelection adds and RemoveSelection clears.
      /// </summary>
      static readonly string sToolingStatus     = "Parts.ToolingStatus";

      static readonly string sPartMaterial      = "Parts.Material";
      static readonly string sPartThickness     = "Parts.Thickness";

      static readonly string sLayoutJob         = "Layouts.JobNumber";
      static readonly string sDocStateID        = "Documents.StateID";

      public static bool ApplyMaterial(this Part P, IMaterial mMaterial)
      {
         RawMaterial rm = mMaterial as RawMaterial;
         // The input may be a RawMaterial, whose Matl supplies the material, or a plain Material
         // with no raw yet.
         Material    m  = rm?.Matl ?? mMaterial as Material;

         // Given only a Material and a positive part thickness, a raw is chosen: the single raw
         // whose name equals the material's name, or otherwise FindRaw by the part's thickness.
         if (rm == null && m != null  &&  P.Thickness > 0)
            {               
            if (m.RawMaterials.Count == 1  &&  m.Name == m.RawMaterials[0].Name)
               rm = m.RawMaterials[0];
            else
               rm = m.FindRaw(P.Thickness, "");
            }

         // Returns false only when no Material could be resolved, and the part is left unchanged.
         if (m == null)
            return false;

         P.Material   = m.Name;

         // Without a raw, only the material name changes, and RM and Thickness keep their previous
         // values.
         if (rm != null)
            {
            P.RM = rm.Name;
            P.Thickness = rm.Thickness;
            }

         return true;
      }

      public static bool ApplyCustomer(this Part P, Customer cust)
      {
         // The default customer is stored as an empty string.
         string custName = (cust.IsDefault ? "" : cust?.Name) ?? "";

         P.Customer = custName;

         // When the part has an FX file, its customer is updated and saved. Each tooling on an
         // NCMachine that is not MCAM then gets its machine-specific file updated the same way.
         Flux.API.Part fLP = P.GetFPart();
         if (fLP != null)
            {
            fLP.Info.Customer = custName;
            P.SaveFX(fLP);
            
            foreach (Tooling T in P.Toolings)
               {
               Machine mach = Machine.Get(T.MachineID);
               if (mach is NCMachine ncm  &&  !ncm.IsMCAM)
                  {
                  Flux.API.Part fTP = P.GetFPart(mach);
                  if (fTP != null)
                     {
                     fTP.Info.Customer = custName;
                     P.SaveFX(fTP, mach);
                     }
                  }
               }
            }

         // The database save runs whether or not an FX file exists, and the method then returns
         // true.
         DB.Save(P);
         return true;
      }

      internal static bool CanChangeRawmaterial(this IEnumerable<PartVM> parts, IMaterial rm)
      {
         if (rm == null  ||  parts.IsBlank())
            return false;
         
         // If GetActiveLayouts finds nothing for these part IDs and the raw material's name, the
         // change is allowed without asking. Otherwise the user confirms through Hook.Ask with the
         // layouts-scrapped message.
         if (parts.Select(x => x.ID).GetActiveLayouts(rm.Name).IsBlank())
            return  true;

         return  Hook.Ask(XLator.XL(Str.ApplyRawMaterial), XLator.XL(Str.LayoutsScrapped));
         }

      internal static bool CanChangeCustomer(this IEnumerable<PartVM> parts, Customer cust)
      {
         // The change is refused if any part is checked out.
         if (cust == null  ||  parts.IsBlank()  ||  parts.Any(x => x.Item.CheckedOut))
            return false;

         return  true;
      }

      internal static PartVM PickOne(this IEnumerable<PartVM> parts, Action<PartVM> cbMouseOver)
      {
         // Duplicates are removed and parts are sorted by title, then by job number (empty when
         // there is no job). The index returned by UI.PickOne therefore points into this same
         // list, and a negative index gives null.
         var dparts = parts.Distinct().OrderBy(x => x.Title).ThenBy(x => x.Job?.JobNumber + "").ToList();

         int itemIdx = UI.PickOne(dparts, cbMouseOver);
         if (itemIdx < 0)
            return null;

         return  dparts[itemIdx];
      }
      }
}
