using System;
using Dradetor;
using Xunit;

namespace Dradetor.Tests
{
    /// <summary>
    /// MetaCAM's side of the add-in: it creates PXShim and calls it. Init (without a licence it shows a
    /// warning box), SetMainWindow and RunDialog (windows) and Shutdown (ends the process) need MetaCAM's
    /// window on Windows; the calls below run without one. PXShim starts the Fennoza libraries
    /// (Dradetor.API.Lib.Init) with their WPF UI library, which Mono lacks: there they are skipped.
    /// </summary>
    public class PXShimTests
    {
        class WindowsFactAttribute : FactAttribute
        {
            public WindowsFactAttribute()
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    Skip = "PXShim loads WPF (PresentationCore), which Mono does not have";
            }
        }

        [WindowsFact]
        public void DocumentCalls_WithoutValidLicence_AreRefused()
        {
            var shim = new PXShim();   // Init has not accepted a licence

            Assert.Equal(0, shim.GetDocID("px:17.pdg", out short rev));
            Assert.Equal(0, rev);
            Assert.Equal("px:17.lyt", shim.GetLocalFile("px:17.lyt", out int id, out int mode));
            Assert.Equal(0, id);
            Assert.Equal(0, mode);
        }

        [WindowsFact]
        public void GetN_GetS_AnswerErrorAndStateNames()
        {
            var shim = new PXShim();

            Assert.Equal((int)E.PartDamaged, shim.GetN("ERRORID,PartDamaged"));
            Assert.Equal((int)S.Any, shim.GetN("STATEID,Any"));
            Assert.Equal(int.MinValue, shim.GetN("ERRORID,NoSuchError"));
            Assert.Equal(int.MinValue, shim.GetN("VERSION"));
            Assert.Equal("", shim.GetS("ERRORMESSAGE,NoSuchError"));
        }
    }
}
