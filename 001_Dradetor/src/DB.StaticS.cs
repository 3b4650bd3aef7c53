namespace Dradetor
{
    public static partial class DB
    {
        /// <summary>
        /// Fixed texts of the sync station (tray monitor), translated by name like Str.
        /// </summary>
        public enum StaticS
        {
            SyncClientMonitor, ServicesUsed, ConnectedAs, AboutSyncTitle, AboutSync, Exit,
            FluxConfigSCS, SyncFluxScripts, MetaCAMConfigSC, SyncMCAMConfig,
            LoginRequiredToStartPMonitor, TheServerWillBeShutdown, TheMCAMServerWillBeShutdown,
        }
    }
}
