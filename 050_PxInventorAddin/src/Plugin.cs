/*
 * Acts as the Inventor add-in server. On activation it builds the six button definitions, adds
 * tabs to the zero-document, part and assembly ribbons, creates panels on those tabs and places
 * the buttons on them. It then initialises the library, logs in, checks the license, and stores
 * the window handle, settings and Inventor data in SharedData, where the button commands read
 * them. String keys in the dictionaries tie these steps together. Deactivate releases the
 * application reference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using Inventor;
using Dradetor.API;
using Dradetor.API.CAD;
using Application = Inventor.Application;

namespace PxInventor.Addin;

[ComVisible(true)]
[Guid("1F933506-3F9F-4DE3-A9D4-133926AA555C")]
public class Plugin : Dradetor.API.CAD.Addin, ApplicationAddInServer
{
    #region Fields
    /// <summary>
    /// Comes from the class Guid attribute, giving "{1F933506-3F9F-4DE3-A9D4-133926AA555C}". It is
    /// the client id for every tab, panel and button.
    /// </summary>
    private readonly string mAddinClientId = GetAddInId();

    /// <summary>
    /// Tab keys take the form prefix_ribbon and panel keys take the form tabInternalName_suffix.
    /// The lookups in Activate depend on both formats.
    /// </summary>
    private readonly Dictionary<string, RibbonTab> mRibbonTabsDict = new();
    private readonly Dictionary<string, RibbonPanel> mRibbonPanelsDict = new ();
    private readonly Dictionary<string, ButtonDefinition> mButtonsDict = new();
    private Application mAddinApplication;
    #endregion

    public void Activate(ApplicationAddInSite addInSiteObject, bool firstTime)
    {
        try
        {
            mAddinApplication = addInSiteObject.Application;

            // Cleared first because Dictionary.Add throws on a repeated key, which would happen if
            // Activate ran again on the same instance.
            mRibbonTabsDict.Clear();
            mRibbonPanelsDict.Clear();
            mButtonsDict.Clear();

            // Reading ButtonDefinition here builds each definition at once, after the derived
            // constructor has set its fields, so the icon table must already be filled.
            mButtonsDict.Add("AboutBtn", new AboutButton(mAddinApplication, mAddinClientId).ButtonDefinition);
            mButtonsDict.Add("OptionsBtn", new OptionsButton(mAddinApplication, mAddinClientId).ButtonDefinition);
            mButtonsDict.Add("FactorySettingsBtn", new FactorySettingsButton(mAddinApplication, mAddinClientId).ButtonDefinition);
            mButtonsDict.Add("CheckFeasibilityBtn", new CheckFeasibilityButton(mAddinApplication, mAddinClientId).ButtonDefinition);
            mButtonsDict.Add("SavePartBtn", new SavePartButton(mAddinApplication, mAddinClientId).ButtonDefinition);
            mButtonsDict.Add("SaveAssemblyBtn", new SaveAssemblyButton(mAddinApplication, mAddinClientId).ButtonDefinition);

            // Creates tabs keyed "Fennoza_ZeroDoc", "Fennoza_Part" and "Fennoza_Assembly" on the
            // ribbons with those names.
            CreateRibbonTab(["ZeroDoc", "Part", "Assembly"], "Fennoza");
            
            var zeroDocRibbonTab = mRibbonTabsDict["Fennoza_ZeroDoc"];
            var partRibbonTab = mRibbonTabsDict["Fennoza_Part"];
            var assmRibbonTab = mRibbonTabsDict["Fennoza_Assembly"];

            var helpBtn = mButtonsDict["AboutBtn"];

            // Panel keys are the tab internal name + "_" + suffix, e.g. "Fennoza_Part_" + "Misc"
            // gives "Fennoza_Part_Misc".
            var zeroDocRibbonPanel = "Fennoza_ZeroDoc_";
            var partRibbonPanel = "Fennoza_Part_";
            var assmRibbonPanel = "Fennoza_Assembly_";

            // Each panel is created before its key is indexed; indexing a missing key throws.
            var panelSuffix = "Part";
            CreateRibbonPanel([partRibbonTab], panelSuffix);
            var savePartBtn = mButtonsDict["SavePartBtn"];
            mRibbonPanelsDict[partRibbonPanel + panelSuffix].CommandControls.AddButton(savePartBtn);

            panelSuffix = "Assembly";
            CreateRibbonPanel([assmRibbonTab], panelSuffix);
            var saveAssemblyBtn = mButtonsDict["SaveAssemblyBtn"];
            mRibbonPanelsDict[assmRibbonPanel + panelSuffix].CommandControls.AddButton(saveAssemblyBtn);

            panelSuffix = "Misc";
            // Options goes on the part and assembly Misc panels only, while factory settings goes
            // on all three.
            CreateRibbonPanel([zeroDocRibbonTab, partRibbonTab, assmRibbonTab], panelSuffix);
            var optionsBtn = mButtonsDict["OptionsBtn"];
            mRibbonPanelsDict[partRibbonPanel + panelSuffix].CommandControls.AddButton(optionsBtn);
            mRibbonPanelsDict[assmRibbonPanel + panelSuffix].CommandControls.AddButton(optionsBtn);

            var settingsBtn = mButtonsDict["FactorySettingsBtn"];
            mRibbonPanelsDict[zeroDocRibbonPanel + panelSuffix].CommandControls.AddButton(settingsBtn);
            mRibbonPanelsDict[partRibbonPanel + panelSuffix].CommandControls.AddButton(settingsBtn);
            mRibbonPanelsDict[assmRibbonPanel + panelSuffix].CommandControls.AddButton(settingsBtn);

            panelSuffix = "Help";
            CreateRibbonPanel([zeroDocRibbonTab, partRibbonTab, assmRibbonTab], panelSuffix);
            mRibbonPanelsDict[zeroDocRibbonPanel + panelSuffix].CommandControls.AddButton(helpBtn);
            mRibbonPanelsDict[partRibbonPanel + panelSuffix].CommandControls.AddButton(helpBtn);
            mRibbonPanelsDict[assmRibbonPanel + panelSuffix].CommandControls.AddButton(helpBtn);

            var shr = SharedData.It;
            shr.CurrentWindowHandle = mAddinApplication.MainFrameHWND;

            Dradetor.API.CAD.Addin.AppName = SharedData.It.AddinName;
            
            Dradetor.API.Lib.Init(shr.CurrentWindowHandle);
            // A failed login or license check only shows a message. Activation continues, and the
            // settings and Inventor data are still stored.
            if (!Factory.Login(null, ""))
            {
                MessageBox.Show("Fennoza Login failed.");
            }
            if (!Factory.LicenseOK)
            {
                MessageBox.Show("Fennoza License error.");
            }
            shr.PxAppSettings = Dradetor.API.CAD.Addin.It.Settings;

            // This is set last, so an exception earlier in Activate skips it, and the commands
            // read the application through this object. The add-in found by that id is cast with
            // "as", which gives null if it is not a TranslatorAddIn.
            shr.InventorData =
                new InventorData(mAddinApplication,
                    mAddinApplication.ApplicationAddIns.ItemById["{90AF7F44-0C01-11D5-8E83-0010B541CD80}"] as
                        TranslatorAddIn);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Loading {SharedData.It.AddinName} plugin failed with error '{ex.Message}'");
        }
    }

    public void Deactivate()
    {
        // Only a runtime callable wrapper is released. The field is then cleared, and a full
        // collection with pending finalizers lets the remaining COM wrappers be freed.
        if (Marshal.IsComObject(mAddinApplication))
            Marshal.ReleaseComObject(mAddinApplication);
        mAddinApplication = null;

        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    public void ExecuteCommand(int commandId)
    {
    }

    public object Automation => null;

    private static string GetAddInId()
    {
        // The cast result is dereferenced directly, so Plugin must keep its Guid attribute.
        var attr = (GuidAttribute)Attribute.GetCustomAttribute(
            typeof(Plugin), typeof(GuidAttribute));

        return "{" + attr.Value + "}";
    }

    private void CreateRibbonTab(string[] ribbonTabTypes, string ribbonTabNamePrefix)
    {
        var ribbons = mAddinApplication.UserInterfaceManager.Ribbons;

        foreach (var ribbonTabType in ribbonTabTypes)
        {
            // For example, type "Part" gives the key prefix + "_Part". The tab's display name is
            // the prefix alone, and the tab is added to the ribbon named by the type.
            var rtName = ribbonTabNamePrefix + "_" + ribbonTabType;
            var ribbonTab = ribbons[ribbonTabType].RibbonTabs.Add(ribbonTabNamePrefix, rtName, mAddinClientId);
            mRibbonTabsDict.Add(rtName, ribbonTab);
        }
    }

    private void CreateRibbonPanel(RibbonTab[] ribbonTabs, string ribbonPanelNameSuffix)
    {
        foreach (var ribbonTab in ribbonTabs)
        {
            var rpName = ribbonTab.InternalName + "_" + ribbonPanelNameSuffix;
            // The suffix is the panel's display name, and rpName is its internal name and
            // dictionary key.
            var ribbonPanel = ribbonTab.RibbonPanels.Add(ribbonPanelNameSuffix, rpName, mAddinClientId);
            mRibbonPanelsDict.Add(rpName, ribbonPanel);
        }
    }
}
