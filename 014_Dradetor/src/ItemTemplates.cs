/*
 * Builds WPF ListBox controls and DataTemplates that show model objects through a view type
 * registered for them. ForType looks up the view for a model in the registration map, falling back
 * to the model type itself, and reads optional static ItemWidth/ItemHeight fields from the view by
 * reflection. It caches one template per model type. MakeList wraps the template in a transparent,
 * unfocusable, borderless list with both scrollbars disabled and records a blade width on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dradetor.Controls;
using AuMath;
using static Dradetor.XLator;

namespace Dradetor {
   using VisualTree = System.Windows.FrameworkElementFactory;
   using ColumnDef  = System.Windows.Controls.DataGridColumn;

   //=======================================================================================================================
   public static class ItemTemplates {
      //--------------------------------------------------------------------------------------------------------------------

      /// <summary>
      /// This requires that the model type be specified. Not so if you specify the item view type.
      /// <para/> Note the itemwidth and item height is inferred from the view type as 'ItemWidth' and 'ItemHeight'
      /// static fields if they are defined.
      /// </summary>
      public static ListBox MakeList<TModel>() {
         // The template and item size come from the model-to-view registration. Both sizes stay 0
         // when the view defines no ItemWidth/ItemHeight fields.
         DataTemplate itemTemplate = ForType<TModel>(out var itemWidth, out var itemheight);
         
         // SetVWrapPanel gives every item a cell of the size just read, so a view without size
         // fields yields 0 by 0 cells.
         var retval = new ListBox {
                        Background = Brushes.Transparent,
                        Focusable = false,
                        ItemTemplate = itemTemplate
                     }.SetBorder(0)
                      .SetVWrapPanel(itemWidth, itemheight);

         ScrollViewer.SetHorizontalScrollBarVisibility(retval, ScrollBarVisibility.Disabled);
         ScrollViewer.SetVerticalScrollBarVisibility(retval, ScrollBarVisibility.Disabled);

         // The blade width is the item width, which is 0 when the view has no ItemWidth field.
         BladePanel.SetBladeWidth(retval, itemWidth);

         return retval;
      }

      /// <summary>
      /// The view type is given directly here, so there is no registration lookup and no cache, and
      /// each call builds a new template. A negative bladewidth means the width is read from the
      /// view's static ItemWidth field.
      /// </summary>
      public static ListBox MakeList<TModel, TView>(double bladewidth = -1) where TView : FrameworkElement {
         Type tView = typeof(TView);

         DataTemplate itemTemplate;
         // If building the factory throws, the list is still returned, but with a null
         // ItemTemplate.
         try {
            itemTemplate = new DataTemplate();
            VisualTree  factory      = new(tView, "content");
            itemTemplate.VisualTree  = factory;
         }
         catch {
            itemTemplate = null;
         }

         var retval = new ListBox {
                        Background = Brushes.Transparent,
                        Focusable = false,
                        ItemTemplate = itemTemplate
                     }.SetBorder(0);

         ScrollViewer.SetHorizontalScrollBarVisibility(retval, ScrollBarVisibility.Disabled);
         ScrollViewer.SetVerticalScrollBarVisibility(retval, ScrollBarVisibility.Disabled);

         // NonPublic is included so private static ItemWidth fields are found too.
         var fflags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

         if (bladewidth < 0) { 
            // The unboxing cast needs the field to hold a double.
            if (tView.GetField("ItemWidth",  fflags) is FieldInfo itemWidthInfo)  { bladewidth  = (double) itemWidthInfo.GetValue(null); }
         }

         // Example: with the default -1 and a view whose ItemWidth is 120, the blade width becomes
         // 120. If the view has no such field, the value stays -1 and no blade width is set. An
         // explicit 0 is applied as 0.
         if (bladewidth >= 0) BladePanel.SetBladeWidth(retval, bladewidth);

         return retval;
      }

      public static DataTemplate ForType<TModel>(out double itemwidth, out double itemheight) => ForType(typeof(TModel), out itemwidth, out itemheight);

      // ==== View / Model registration ====
      public static DataTemplate ForType(Type tModel, out double itemwidth, out double itemheight) {
         itemwidth  = 0;
         itemheight = 0;

         // A model type with no registration is used as its own view.
         if (!sVMPairs.TryGetValue(tModel, out Type tView))
            tView = tModel;

         var fflags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
         // The sizes are read on every call, including calls that return a cached template.
         if (itemwidth == 0) {  
            if (tView.GetField("ItemWidth",  fflags) is FieldInfo itemWidthInfo)  itemwidth = (double) itemWidthInfo.GetValue(null);
         }

         if (itemheight == 0) { 
            if (tView.GetField("ItemHeight", fflags) is FieldInfo itemHeightInfo) itemheight = (double) itemHeightInfo.GetValue(null);
         }

         // The cache is keyed by model type, so calling Register after the first ForType for that
         // model does not change the template it gets.
         if (sCached.TryGetValue(tModel, out DataTemplate template))
            return template;

         try { 
            template = new DataTemplate();
            VisualTree factory = new(tView, "content");
            template.VisualTree = factory;
         }
         catch {
            // A failed build is cached as null, so later calls return null without retrying.
            template = null;
         }

         sCached[tModel] = template;
         return template;
      }

      public static void Register<TModel, TView>() { Register(typeof(TModel), typeof(TView)); }
      /// <summary>
      /// A later registration for the same model replaces the earlier one.
      /// </summary>
      public static void Register(Type tModel, Type tView) { sVMPairs[tModel] = tView;  }

      /// <summary>
      /// Both maps are static and shared by every caller for the life of the process.
      /// </summary>
      private static Dictionary<Type, DataTemplate> sCached = new();
      /// <summary>
      /// User is registered with UserPanel.UserTile from the start.
      /// </summary>
      private static Dictionary<Type, Type> sVMPairs = new() {
         [typeof(User)] = typeof(UserPanel.UserTile)
      };
   }
}
