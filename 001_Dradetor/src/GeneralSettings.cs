/*
 * Defines the application's settings groups. Each is a Sheaf whose properties read and write their
 * values through the inherited Get and Set on the site given to its constructor. DradetorSettings
 * is the root: each of its group properties builds a new group on its own site per access, and the
 * bending, cutting and job groups come back null when the matching licence flag is off. Some
 * setters call their Set first and then raise a notification, either PX.FireFactoryDataChanged or
 * the static CADLookupDirChanged event, so listeners hear of the change only after the value is
 * stored. NotificationSettings also carries a command that sends a test mail on a background task.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Dradetor
{
    [Nom(Str.Env)]
    public class EnvSettings : Sheaf
    {
        public EnvSettings( ISheafSite site ) : base( site ) { }

        [ Skip ]
        public ELanguage Language
        {
            get => Get< ELanguage >();
            set => Set< ELanguage >( value );
        }


        [GroupNom( Str.Display )]
        public EUnit Unit
        {
            get => Get< EUnit >(); 
            // Set runs before the event, so listeners that read Unit see the new value. Unit
            // raises WorkingUnit, while the other notifying setters in this class raise Settings.
            set
            {
                Set< EUnit >( value ); 
                PX.FireFactoryDataChanged( EFactoryData.WorkingUnit );
            }
        }
        [Range( 1, 8, 1 )]
        public short UIDecimals
        {
            get => GetSH(); 
            set
            {
                Set( value ); 
                PX.FireFactoryDataChanged( EFactoryData.Settings );
            }
        }
        [Range( 1, 8, 1 )]
        public short IODecimals
        {
            get => GetSH(); 
            set
            {
                Set( value ); 
                PX.FireFactoryDataChanged( EFactoryData.Settings );
            }
        }
        public EToolingGroup ToolingGroup
        {
            get => Get< EToolingGroup >();
            set
            {
                Set< EToolingGroup >( value );
                PX.FireFactoryDataChanged( EFactoryData.Settings );
            }
        }
        /// <summary>
        /// Passes the SH.CmdBarCaption key explicitly where the neighbouring properties pass none.
        /// Unlike them, it raises no change notification, so nothing listening through
        /// FireFactoryDataChanged hears of it.
        /// </summary>
        public bool CmdBarCaption
        {
            get => GetB( SH.CmdBarCaption );
            set => Set( SH.CmdBarCaption, value );
        }
        public bool JobStatusLabel
        {
            get => GetB();
            set
            {
                Set( value );
                PX.FireFactoryDataChanged( EFactoryData.Settings );
            }
        }
        public bool ShowLayoutPriorityAndDue
        {
            get => GetB();
            set
            {
                Set( value );
                PX.FireFactoryDataChanged( EFactoryData.Settings );
            }
        }
        public bool EnableDwgColors
        {
            get => GetB();
            set
            {
                Set( value );
                PX.FireFactoryDataChanged( EFactoryData.Settings );
            }
        }

        [Skip]  // only for internal use 
        public string RecentMatl
        {
            get => GetS(); 
            set => Set( value );
        }
        [Skip]  // only for internal use 
        public double RecentThickness
        {
            get => Get< double >();
            set => Set( value );
        }
        public bool ShowDurationInTimeSpan
        {
            get => Get<bool>();
            set => Set( value );
        }

    }

    /// <summary>
    /// Declares no properties and only ties a Sheaf to the given site.
    /// </summary>
    public class PartSettings : Sheaf
    {
        public PartSettings( ISheafSite site ) : base( site ) { }
    }

    /// <summary>
    /// DradetorSettings.Job returns null instead of this group when Lic.Jobs is off.
    /// </summary>
    [ Nom( Str.Job )]
    [ Permission( EPermit.DradetorSettings )]
    public class JobWorkflowSettings : Sheaf
    {
        public JobWorkflowSettings( ISheafSite site ) : base( site ) { }

        [GroupNom( Str.OutputSettings )]
        public bool SaveSheetNC
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }
        public bool SaveLayoutFile
        {
            get => Get<bool>();
            set => Set<bool>( value );
        }
        public bool OutputLayoutSimulation
        {
            get => Get<bool>();
            set => Set<bool>( value );
        }
        public bool IgnoreDeleteLayoutOuputs
        {
            get => Get<bool>();
            set => Set<bool>( value );
        }

        [GroupNom( Str.NestSettings )]
        public bool MixPartsFromMultipleJobs
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }
        [Skip]
        public int MaxJobsToIntermix
        {
            get => Get<int>();
            set => Set<int>( value );
        }
        public bool SuppressAutoRelease
        {
            get => Get<bool>();
            set => Set<bool>( value );
        }
        public int AutoReleasePackingCutoff
        {
            get => Get<int>();
            set => Set<int>( value );
        }
        [Skip]
        public int AutoReleaseDueCutoff
        {
            get => Get<int>();
            set => Set<int>( value );
        }

        public string InteractiveSheetnamePrefix
        {
            get => Get<string>();
            set => Set< string >( value );
        }
        public bool UpdateSheetInventory
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }
        public bool AutoRemnant
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }
        public bool AutoRefreshDirtyLayouts
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }
        public bool AutoTwinline
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }

        [GroupNom( Str.PullWorkflowSettings )]
        public bool UsePullWorkflow
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }
        public int NestsPerMachine
        {
            get => Get<int>();
            set => Set< int >( value );
        }
        public int MaxSheetsPerNest
        {
            get => Get<int>();
            set => Set< int >( value );
        }
        public int BendProgramsPerMachine
        {
            get => Get<int>();
            set => Set< int >( value );
        }
        public bool AutoCompleteWorkOnOutputDelete
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }

        [GroupNom( Str.SpreadsheetImportSettings )]
        [ FilePath( IsFolder = true, Title = Str.CADLookupDirectories )]
        public string[] SpreadsheetPartsLookupDir
        {
            get => Get<string[]>();
            // Stores the new folder list first and then raises the static CADLookupDirChanged
            // event, so a handler that reads these settings sees the new list.
            set
            {
                Set( value );
                FireCADLookupDirChanged();
            }
        }
        /// <summary>
        /// Raises the same CADLookupDirChanged event as the folder list does, so one handler covers
        /// both kinds of change.
        /// </summary>
        public bool RecursivePartsLookup
        {
            get => Get<bool>();
            set
            {
                Set( value );
                FireCADLookupDirChanged();
            }
        }
        public bool CreateBlankPart
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }
        public bool HideJobOverview
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }
        public bool MaterialAsRawMaterial
        {
            get => Get<bool>();
            set => Set<bool>( value );
        }

        [GroupNom( Str.SpreadsheetOutputSettings )]
        public bool ExportJobCompletionCSV
        {
            get => Get<bool>();
            set => Set<bool>( value );
        }

        //---- [n o t   s a v e d] ----

        public bool SaveOutputs => SaveLayoutFile || SaveSheetNC;
        /// <summary>
        /// True only when UsePullWorkflow is set and Vault.IsEngine reports true for DB.User. With
        /// UsePullWorkflow false the result is false, and because &amp;&amp; short-circuits,
        /// IsEngine is not called.
        /// </summary>
        public bool AutoPlanning => UsePullWorkflow && Vault.IsEngine( DB.User );

        /// <summary>
        /// Static, so one event serves every JobWorkflowSettings instance. Handlers added here stay
        /// referenced by the class until they are removed, and they fire whichever instance changed
        /// the value.
        /// </summary>
        public static  event EventHandler CADLookupDirChanged;
        /// <summary>
        /// Passes null for both sender and arguments, so handlers cannot tell which instance or
        /// property raised it and must re-read the settings themselves.
        /// </summary>
        private static void FireCADLookupDirChanged() => CADLookupDirChanged?.Invoke( null, null );
    }

    /// <summary>
    /// DradetorSettings.Import builds this group on every access with no licence check.
    /// </summary>
    [ Nom( Str.Import )]
    [ Permission( EPermit.DradetorSettings )]
    public class ImportSettings : Sheaf
    {
        public ImportSettings( ISheafSite site ) : base( site ) { }

        [GroupNom( Str.OutputSettings )]
        public bool SaveFlat
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        public EFlatFormat FlatFormat
        {
            get => Get< EFlatFormat >();
            set => Set< EFlatFormat >( value );
        }
        [ Wide ]
        public string FlatDestination
        {
            get => Get< string >();
            set => Set< string >( value );
        }

        [GroupNom( Str.ImportSettings )]
        public EUnit DXFUnit
        {
            get => Get< EUnit >();
            set => Set< EUnit >( value );
        }
        [ Semantics( ESemantics.MiscPartField )]
        public string[] MaterialKeys
        {
            get => Get<string[]>();
            set => Set<string[]>( value );
        }
        [ Semantics( ESemantics.MiscPartField )]
        public string[] RevisionKeys
        {
            get => Get<string[]>();
            set => Set<string[]>( value );
        }
        public bool ReimportOnCADUpgrade
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        [ Semantics( ESemantics.MiscPartField )]
        public string[] PartNameKeys
        {
            get => Get< string[] >();
            set => Set< string[] >( value );
        }
        [ Semantics( ESemantics.MiscPartField )]
        public string[] ThicknessKeys
        {
            get => Get< string[] >();
            set => Set< string[] >( value );
        }
        [ Range( 0, 0.5, 0.02 ), Length ]
        public double ThicknessFudge
        {
            get => Get<double>();
            set => Set<double>( value );
        }
        [ Database( EFactoryData.SplShapes )]
        public bool IdentifySplShapes
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        [ Range( 0, 5, 0.1 ), Length ]
        public double ShapeIdentificationDelta
        {
            get => Get<double>();
            set => Set<double>( value );
        }
        public bool NormalizeFlat
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        [ Length ]
        public float NormalizationThreshold
        {
            get => Get<float>();
            set => Set<float>( value );
        }

        [ GroupNom( Str.MiscSettings )]
        public bool EnablePreImportTools
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        public bool UseMMFThumbnailsForFlats
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        public bool UseOnlyOneEngineForImportTasks
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }


        /// <summary>
        /// A constant, not read through Get, so nothing stored on the site changes it.
        /// </summary>
        [ Skip ]
        public string DefaultMaterial => "Steel";
        /// <summary>
        /// True only when MaterialKeys, RevisionKeys and ThicknessKeys are each not blank by
        /// IsBlank; PartNameKeys plays no part. For example, with material and revision keys set
        /// but ThicknessKeys blank, the result is false.
        /// </summary>
        public bool ExtractMiscProps => !MaterialKeys.IsBlank() && !RevisionKeys.IsBlank() && !ThicknessKeys.IsBlank();

    }

    [ Nom( Str.Bend )]
    [ Permission( EPermit.DradetorSettings )]
    public class BendSettings : Sheaf
    {
        public BendSettings( ISheafSite site ) : base( site ) { }

        [GroupNom( Str.OutputSettings )]
        [ Wide ]
        public bool SaveBendReports
        {
            get => Get< bool >() ;
            set => Set< bool >( value );
        }
        public bool ShowRMInReports
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }
        public bool SaveBendFX
        {
            get => Get< bool >() ;
            set => Set< bool >( value );
        }

        [ Wide ]
        public string BendDestination
        {
            get => Get< string >();
            set => Set<string>( value );
        }

        [GroupNom( Str.ProcessSettings )]
        [ Wide ]
        public bool ApplyFlatCorrection
        {
            get => Get< bool >();
            set => Set<bool>( value );
        }
        public bool RetainLegacyTooling
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        [ Skip ]
        public DRange NCCodeIDRange
        {
            get => Get< DRange >();
            set => Set<DRange>( value );
        }

        /// <summary>
        /// True when either output is enabled. SaveBendFX false with SaveBendReports true gives
        /// true; only both false gives false.
        /// </summary>
        public bool SaveOutputs => SaveBendFX || SaveBendReports;
    }

    /// <summary>
    /// DradetorSettings.Cut returns this group only when Lic.Cutting is set, while
    /// MachineSettings.Cut builds it without that check.
    /// </summary>
    [ Nom( Str.Cut )]
    [ Permission( EPermit.DradetorSettings )]
    public class CutSettings : Sheaf
    {
        public CutSettings( ISheafSite site ) : base( site ) { }

        [GroupNom( Str.OutputSettings )]
        [ Wide ]
        public bool SaveCutTooling
        {
            get => Get< bool >() ;
            set => Set< bool >( value );
        }
        public bool OutputToolingAnimation
        {
            get => Get<bool>();
            set => Set< bool >( value );
        }
        
        [ Wide ]
        public string CutDestination
        {
            get => Get< string >();
            set => Set<string>( value );
        }

        [ Skip ]
        public DRange ProgramNumberRange
        {
            get => Get< DRange >();
            set => Set< DRange >( value );
        }
        [ Skip ]
        public DRange SubProgramRange
        {
            get => Get< DRange >();
            set => Set< DRange >( value );
        }

        [GroupNom( Str.MetaCAMSettings )]
        [ Wide ]
        public bool MapRawMaterialToMCAMMetal
        {
            get => Get< bool >() ;
            set => Set< bool >( value );
        }

        [ Range( 0.0, 0.1, 0.001 )]
        public double UnpunchedSegmentTolerance
        {
            get => Get< double >();
            set => Set<double>( value );
        }

        public bool UseCADDXFInMetaCAM
        {
            get => Get< bool >() ;
            set => Set< bool >( value );
        }

        [ Database( EFactoryData.MCAMConfig ) ]
        public string[] MetaCAMSyncItems
        {
            get => Get<string[]>();
            set => Set<string[]>( value );
        }
        public string DMMConfigTarget
        {
            get => Get<string>();
            set => Set<string>( value );
        }

        [GroupNom( Str.FluxSettings )]
        [ Wide ]
        public bool EnableQuestNesting
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
    }

    /// <summary>
    /// Root group: each nested property builds a new group on this instance's Site per access, so
    /// two reads return different objects over the same Site.
    /// </summary>
    [ Nom( Str.Dradetor )]
    public class DradetorSettings : Sheaf
    {
        /// <summary>
        /// Set only by the SheafHolder constructor. The ISheafSite constructor leaves it null, so
        /// SSite is null for instances built that way, such as MaterialSettings.Application.
        /// </summary>
        private readonly SheafHolder mSite;

        public SheafHolder SSite => mSite;

        /// <summary>
        /// The holder is passed to the base constructor as the site and also kept in mSite, so
        /// SSite hands it back typed as SheafHolder.
        /// </summary>
        public DradetorSettings( SheafHolder site ) : base( site ) => mSite = site;
        public DradetorSettings( ISheafSite site ) : base( site ) { }

        [ Nom( Str.Env )]
        public EnvSettings Env => new( Site );

        [ Nom( Str.Import )]
        public ImportSettings Import => new( Site );

        /// <summary>
        /// Checks Lic.Bending on each access and returns null when it is off, so callers must
        /// handle null. Cut, Job and Report below follow the same rule with their own flags.
        /// </summary>
        [ Nom( Str.Bend )]
        public BendSettings Bend => Lic.Bending ? new BendSettings( Site ) : null;

        [ Nom( Str.Cut )]
        public CutSettings Cut => Lic.Cutting ? new CutSettings( Site ) : null;

        [ Nom( Str.Notifications )]
        public NotificationSettings Notification => new( Site );

        [ Nom( Str.Watch )]
        public WatchSettings Watch => new( Site );

        [ Nom( Str.Job )]
        public JobWorkflowSettings Job => Lic.Jobs ? new JobWorkflowSettings( Site ) : null;
        /// <summary>
        /// Gated by Lic.Jobs, like Job, not by a reports flag of its own.
        /// </summary>
        [ Nom( Str.Reports )]
        public ReportSettings Report => Lic.Jobs ? new ReportSettings( Site ) : null;

        [ Nom( Str.Analytics )]
        public AnalyticsSettings Analytics => new( Site );
    }

    [ Permission( EPermit.DradetorSettings )]
    public class NotificationSettings : Sheaf
    {
        /// <summary>
        /// Holds the progress meter of a running test send. While it is non-null, CheckConnection
        /// reports the command as unavailable, until the continuation clears it.
        /// </summary>
        private IProgressMeter P;

        public NotificationSettings( ISheafSite site ) : base( site ) { }

        [ GroupNom( Str.NotificationSettings )]
        public bool EnableEmailNotification
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        [ Wide ]
        public string EMailAddresses
        {
            get => Get< string >();
            set => Set< string >( value );
        }
        public bool SendMessagesInBatch
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        public bool SendToolingAnimation
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }

        [ GroupNom( Str.EMailSettings )]
        [ Wide ]
        public string SMTPServer
        {
            get => Get< string >();
            set => Set< string >( value );
        }
        public int PortNumber 
        {
            get => Get< int >();
            set => Set< int >( value );
        }
        public bool UseSSL
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        public bool ServerNeedsAuthentication
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        public string AccountName
        {
            get => Get<string>();
            set => Set<string>( value );
        }
        [ Password ]
        public string Password
        {
            get => Get<string>();
            set => Set<string>( value );
        }

        /// <summary>
        /// Serves as both the availability check and the action of the test command. With exec
        /// false it returns whether a test may start: true only when no test is running and both
        /// EMailAddresses and SMTPServer are not blank.
        /// </summary>
        [ Command( Str.TestSettings )]
        public bool CheckConnection( bool exec )
        {
            if( !exec ) return P == null && !EMailAddresses.IsBlank() && !SMTPServer.IsBlank();
            // Storing the meter in P before the task starts makes the exec-false query return
            // false at once, so a second test cannot start while one runs.
            var p = P = Hub.SetProgress( null, false );
            p.IsIndeterminate = true;
            // The send runs on the thread pool with the meter's cancellation token, and if that
            // token is already cancelled the send never runs. The continuation has no options, so
            // it runs after success, failure or cancellation alike, on the synchronization context
            // current at this call; that context must exist or FromCurrentSynchronizationContext
            // throws. It disposes and clears P, then calls InvalidateRequerySuggested so WPF
            // re-queries the command and enables it again.
            Task.Run( SendTestMail, p.CT )
                .ContinueWith( _ => { P.Dispose(); P = null; CommandManager.InvalidateRequerySuggested(); }, TaskScheduler.FromCurrentSynchronizationContext() );
            // Returns true as soon as the task is queued, before the mail is sent; the outcome is
            // reported through BA.Out instead.
            return true;
        }
        /// <summary>
        /// Catches every exception, so the task never faults. On failure it reports the inner
        /// exception's message when there is one, and otherwise the outer message.
        /// </summary>
        private void SendTestMail()
        {
            try
            {
                // EMailAddresses is split on commas and spaces, so "first,second" and "first
                // second" each yield two entries.
                Dradetor.Net.Email.Send( XLator.XL(Str.TestMailHeader), XLator.XL(Str.TestMailMessage), EMailAddresses.Split( [ ',', ' ' ] ) );
                BA.Out( EOut.Info, XLator.XL(Str.TestMailSuccessful) );
            }
            catch( Exception E )
            {
                BA.Out( EOut.Error, XLator.XL(Str.TestMailFailed,E.InnerException?.Message??E.Message) );
            }
        }
    }

    /// <summary>
    /// DradetorSettings.Watch builds this group on every access with no licence check.
    /// </summary>
    [ Nom( Str.Watch )]
    [ Dradetor.Net.DBEvent( Event = Dradetor.Net.EventID.FolderConfigChanged )]
    [ Permission( EPermit.DradetorSettings )]
    public class WatchSettings : Sheaf
    {
        public WatchSettings( ISheafSite site ) : base( site ) { }

        [ GroupNom( Str.WatchSettings )]
        [ Wide ]
        public bool EnableLiveFolder
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        public string WatchLocation
        {
            get => Get< string >();
            set => Set< string >( value );
        }
        public bool WatchRecursive
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }

        [ GroupNom( Str.AfterFileImport )]
        public EAfterImport AfterImport
        {
            get => Get< EAfterImport >();
            set => Set< EAfterImport >( value );
        }
        [ Wide ]
        public string MoveTarget
        {
            get => Get< string >();
            set => Set< string >( value );
        }
        [ Wide ]
        public string FailedTarget
        {
            get => Get< string >();
            set => Set< string >( value );
        }

        [ GroupNom( Str.SpreadsheetImportSettings )]
        public bool EnableSpreadsheetImport
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        public bool AbortJobImportOnError
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        public EImportOption SpreadsheetImportOption
        {
            get => Get< EImportOption >();
            set => Set< EImportOption >( value );
        }
    }

    [ Permission( EPermit.DradetorSettings )]
    public class ReportSettings : Sheaf
    {
        /// <summary>
        /// Fallback for LabelSize, 288 by 144, stored in place of any zero size written to that
        /// property.
        /// </summary>
        private Size2 DefaultLabelSize = new(288, 144);

        public ReportSettings( ISheafSite site ) : base( site ) { }

        [ GroupNom( Str.ReportSettings )]
        [ Wide ]
        public string JobReportsExportPath
        {
            get => Get< string >();
            set => Set< string >( value );
        }
        public ERepFormat ReportFormat
        {
            get => Get< ERepFormat >();
            set => Set< ERepFormat >( value );
        }

        [ GroupNom( Str.JobReportSettings )]
        public bool ShowLayoutImages
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        public bool ShowPartImages
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        public bool AddLayoutReport
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }

        [ GroupNom( Str.LabelReportSettings )]
        public bool EnableLabelReports
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }
        [ Points ]
        public Size2 LabelSize
        {
            get => Get< Size2 >();
            // Writes through the explicit SH.LabelSize key and swaps a zero size for
            // DefaultLabelSize, so setting a zero Size2 stores 288 by 144. The getter returns
            // whatever is stored, with no such substitution.
            set => Set( SH.LabelSize, value.IsZero ? DefaultLabelSize : value );
        }
        public ECodeLabel LabelInQRCode
        {
            get => Get< ECodeLabel >();
            set => Set< ECodeLabel >( value );
        }
        public ECodeLabel LabelInBarcode
        {
            get => Get< ECodeLabel >();
            set => Set< ECodeLabel >( value );
        }
    }

    /// <summary>
    /// Implements ISheafEditFilter through IsSHValid. DradetorSettings.Analytics builds this group
    /// on every access without a licence check.
    /// </summary>
    public class AnalyticsSettings : Sheaf, ISheafEditFilter
    {
        public AnalyticsSettings( ISheafSite site ) : base( site ) { }

        [ GroupNom( Str.GeneralSettings )]
        public bool ValdanoAnalyticsOn
        {
            get => Get< bool >();
            set => Set< bool >( value );
        }

        /// <summary>
        /// Accepts only SH.Analytics, and that key only while the ValdanoAnalytics.Switch
        /// environment switch is on. Every other key returns false without reading the switch;
        /// SH.Analytics with the switch off also gives false.
        /// </summary>
        public bool IsSHValid( SH sh )
        {
            if( sh != SH.Analytics ) return false;
            return BA.GetEnvSwitch( ValdanoAnalytics.Switch );
        }
    }
}
