using System;

namespace EvmeTec
{
    /// <summary>
    /// The application events of SolidWorks the add-in listens to, and the sheet thickness read from a part.
    /// </summary>
    public partial class FenmeFen
    {
        // XLExtensions.XL is an extension method, which "using static" does not bring in as a plain call.
        static string XL(string key) => Dradetor.API.WPF.XLExtensions.XL(key);

        bool AttachSWEvents()
        {
            mSwEventPtr.ActiveDocChangeNotify += OnDocChange;
            mSwEventPtr.DocumentLoadNotify2 += OnDocLoad;
            mSwEventPtr.FileNewNotify2 += OnFileNew;
            mSwEventPtr.ActiveModelDocChangeNotify += OnModelChange;
            mSwEventPtr.FileOpenPostNotify += FileOpenPostNotify;
            return true;
        }

        bool DetachSwEvents()
        {
            mSwEventPtr.ActiveDocChangeNotify -= OnDocChange;
            mSwEventPtr.DocumentLoadNotify2 -= OnDocLoad;
            mSwEventPtr.FileNewNotify2 -= OnFileNew;
            mSwEventPtr.ActiveModelDocChangeNotify -= OnModelChange;
            mSwEventPtr.FileOpenPostNotify -= FileOpenPostNotify;
            return true;
        }

        /// <summary>
        /// Sets PartThickness (mm) from the sheet-metal feature of the part in the shown configuration; 0 when the
        /// part has none. SolidWorks gives the thickness in metres.
        /// </summary>
        static void SetPartThickness(SldWorks.ModelDoc2 modelDoc, string configName)
        {
            PartThickness = 0;
            var feature = modelDoc.FirstFeature() as SldWorks.Feature;
            while (feature != null)
            {
                if (feature.GetTypeName2() == "SheetMetal" && feature.GetDefinition() is SldWorks.SheetMetalFeatureData data)
                {
                    PartThickness = Math.Round(data.Thickness * 1000, 4);
                    return;
                }
                feature = feature.GetNextFeature() as SldWorks.Feature;
            }
        }
    }
}
