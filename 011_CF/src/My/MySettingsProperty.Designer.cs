namespace CF.My
{

    [global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
    sealed class MySettingsProperty
    {

        [global::System.Diagnostics.DebuggerHidden()]
        internal static global::CF.My.MySettings Settings
        {
            get
            {
                return global::CF.My.MySettings.Default;
            }
        }
    }
}
