/*
 * Drives a WPF software-management window that lists installed inventory packages, lets the user
 * uninstall them and reports installer progress, together with the converters, template selector,
 * item wrapper, resource accessors and interface that window relies on. When the view loads, the
 * view model empties its collection on the UI thread and reads the inventory on a worker thread
 * started through a delegate BeginInvoke. It then filters and sorts the items, attaches to each
 * package the installed fixes that depend on it, and posts each wrapped item back to the UI
 * thread. Uninstalling asks a dependency resolver for the full removal plan, confirms it with the
 * user, runs the installer on a worker thread and reloads the list afterwards. Busy and the
 * progress window are raised before each background job and cleared only from the load-finished
 * callback, so an uninstall keeps them up through its follow-up reload.
 */
namespace Valdano.Installation.SoftwareManagement.Module.ViewModels {
    /// <summary>
    /// Gets every collaborator through its constructor and keeps two display flags, filterPackages
    /// and showAdditionalInfo, that shape every later reload. Once ShowAllPackages or
    /// ShowAdditionalItemInfo change them, nothing in this class sets them back, so the reload
    /// after an uninstall also uses the widened view.
    /// </summary>
    [Valdano.Annotations.Code.UsedImplicitlyAttribute()]
    public class TcMainWindowViewModel : Valdano.Utilities.MVVM.TcViewModel<Valdano.Installation.SoftwareManagement.Module.Views.TiMainWindow>, TiMainWindowViewModel, Valdano.Utilities.MVVM.TiViewModel<Valdano.Installation.SoftwareManagement.Module.Views.TiMainWindow>, Valdano.Utilities.MVVM.TiViewModel, System.ComponentModel.INotifyPropertyChanged {
        
        private readonly Valdano.Installation.Log.TiLogger logger;
        
        private readonly Valdano.Installation.Interfaces.TiUiThread uiThread;
        
        private readonly Valdano.Installation.Interfaces.Services.Inventory.TiInventoryService inventoryService;
        
        private readonly Valdano.Installation.Component.Interface.Services.TiMultiPackageInstaller4 packageInstaller;
        
        private readonly Valdano.Installation.Interfaces.Services.Inventory.TiDependencyResolver dependencyResolver;
        
        private readonly TiProgressWindowViewModel progressWindow;
        
        private readonly Valdano.Installation.Interfaces.Services.Inventory.TiFileOwnerService fileOwnerService;
        
        private readonly Valdano.Installation.Interfaces.Services.Inventory.TiUifPackageSizeCalculator packageSizeCalculator;
        
        private readonly Valdano.Installation.Component.TiFixPackageInstallationOrderService fixPackageInstallationOrderService;
        
        private Valdano.Utilities.MVVM.Commands.TcDelegateCommand uninstall;
        
        /// <summary>
        /// Exposed through Busy for the view. It is set true before any background load or
        /// uninstall and set false only in the posted finally step of
        /// LoadInstalledPackagesFinished.
        /// </summary>
        private bool busy;
        
        /// <summary>
        /// True limits the list to installed packages without a pending update that are neither
        /// permanent nor fixes; ShowAllPackages clears it. DisplayPackagesFilter reads it on the
        /// worker thread during loading.
        /// </summary>
        private bool filterPackages;
        
        /// <summary>
        /// When true, each UifPackage item gets its size from the size calculator during loading.
        /// Otherwise sizes stay at -1, which TcLongToVisibiltyConverter turns into Hidden.
        /// </summary>
        private bool showAdditionalInfo;
        
        /// <summary>
        /// The same instance is cleared and refilled on each reload rather than replaced, so
        /// existing view bindings keep seeing it. It is only touched from the UI thread, which is
        /// why loading goes through Send and Post.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem> installedPackages = new System.Collections.ObjectModel.ObservableCollection<Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem>();
        
        public TcMainWindowViewModel(Valdano.Installation.SoftwareManagement.Module.Views.TiMainWindow view, Valdano.Installation.Log.TiLogger logger, Valdano.Installation.Interfaces.TiUiThread uiThread, Valdano.Installation.Interfaces.Services.Inventory.TiInventoryService inventoryService, Valdano.Installation.Component.Interface.Services.TiMultiPackageInstaller4 installer, Valdano.Installation.Interfaces.Services.Inventory.TiDependencyResolver dependencyResolver, TiProgressWindowViewModel progressWindow, Valdano.Installation.Interfaces.Services.Inventory.TiFileOwnerService fileOwnerService, Valdano.Installation.Interfaces.Services.Inventory.TiUifPackageSizeCalculator packageSizeCalculator, Valdano.Installation.Component.TiFixPackageInstallationOrderService fixPackageInstallationOrderService) : 
                base(view) {
            this.logger = logger;
            this.uiThread = uiThread;
            this.inventoryService = inventoryService;
            this.packageInstaller = installer;
            this.dependencyResolver = dependencyResolver;
            this.progressWindow = progressWindow;
            this.fileOwnerService = fileOwnerService;
            this.packageSizeCalculator = packageSizeCalculator;
            this.fixPackageInstallationOrderService = fixPackageInstallationOrderService;
            this.filterPackages = true;
            this.showAdditionalInfo = false;
            // Loading is deferred until the view raises Loaded. The installer is then cast to its
            // second and third interface versions to subscribe to both progress events; an
            // installer object lacking either interface makes this constructor throw
            // InvalidCastException.
            base.View.Loaded += new System.Windows.RoutedEventHandler(this.MainWindow_Loaded);
            ((Valdano.Installation.Component.Interface.Services.TiMultiPackageInstaller2)(this.packageInstaller)).Progress2 += new Valdano.Installation.Component.Interface.Services.Progress2Handler(this.ProgressCallback);
            ((Valdano.Installation.Component.Interface.Services.TiMultiPackageInstaller3)(this.packageInstaller)).Progress3 += new Valdano.Installation.Component.Interface.Services.Progress3Handler(this.ProgressCallback3);
            // CanUninstall is the command's guard, so the parameter the view binds must be a
            // TcInventoryItem; a null parameter makes the guard throw ArgumentNullException.
            this.Uninstall = new Valdano.Utilities.MVVM.Commands.TcDelegateCommand(new System.Action<object>(this.DoUninstall), new System.Func<object, bool>(this.CanUninstall));
            this.ShowLicenses = new Valdano.Utilities.MVVM.Commands.TcDelegateCommand(new System.Action(this.DoShowLicenses));
        }
        
        public Valdano.Utilities.MVVM.Commands.TcDelegateCommand ShowLicenses {
            get;
        }
        
        public Valdano.Utilities.MVVM.Commands.TcDelegateCommand Uninstall {
            get {
                return this.uninstall;
            }
            private set {
                this.uninstall = value;
                base.RaisePropertyChanged("Uninstall");
            }
        }
        
        public bool Busy {
            get {
                return this.busy;
            }
            private set {
                this.busy = value;
                base.RaisePropertyChanged("Busy");
            }
        }
        
        public System.Collections.ObjectModel.ObservableCollection<Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem> InstalledPackages {
            get {
                return this.installedPackages;
            }
            private set {
                this.installedPackages = value;
                base.RaisePropertyChanged("InstalledPackages");
            }
        }
        
        /// <summary>
        /// Runs LoadInstalledPackages on a thread-pool thread through the delegate's BeginInvoke
        /// and hands completion, including any exception, to LoadInstalledPackagesFinished. Callers
        /// set Busy before calling.
        /// </summary>
        public void LoadInstalledPackagesAsync() {
            new System.Action(this.LoadInstalledPackages).BeginInvoke(new System.AsyncCallback(this.LoadInstalledPackagesFinished), null);
        }
        
        /// <summary>
        /// Passes the file name unchanged to the file-owner service and returns whatever item that
        /// service reports as the owner.
        /// </summary>
        public Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem GetFileOwner(string filename) {
            return this.fileOwnerService.GetOwnerOfFile(filename);
        }
        
        /// <summary>
        /// Widens the filter for this and all later reloads, then reloads the list.
        /// </summary>
        public void ShowAllPackages() {
            this.Busy = true;
            this.filterPackages = false;
            this.LoadInstalledPackagesAsync();
        }
        
        /// <summary>
        /// Turns on size calculation for this and all later reloads; sizes are computed only for
        /// items of type UifPackage.
        /// </summary>
        public void ShowAdditionalItemInfo() {
            this.Busy = true;
            this.showAdditionalInfo = true;
            this.LoadInstalledPackagesAsync();
        }
        
        /// <summary>
        /// First load of the list, once the view exists.
        /// </summary>
        private void MainWindow_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            this.Busy = true;
            this.LoadInstalledPackagesAsync();
        }
        
        /// <summary>
        /// Runs on a worker thread. Clearing uses Send, which waits, so the collection is empty
        /// before any add is posted; items are then added one Post at a time, so the list fills in
        /// as items are produced.
        /// </summary>
        private void LoadInstalledPackages() {
            this.uiThread.UiThread.Send(new System.Threading.SendOrPostCallback(((object _) => {
                        this.installedPackages.Clear();
                    })), null);
            // The inventory is read into a list once, so the fix list and the display query both
            // work on the same snapshot.
            System.Collections.Generic.List<Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem> inventory = System.Linq.Enumerable.ToList(this.inventoryService.GetInventory());
            // Installed fix packages, gathered once here and matched to their base packages inside
            // the projection below.
            System.Collections.Generic.List<Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem> fixes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(inventory, ((Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem x) => (IsInstalled(x) && x.IsFixPackage))));
            // Filtered items are ordered by display name text, then by semantic version, and
            // wrapped lazily: the size lookup and fix matching for each item run only when the
            // loop below pulls it, still on the worker thread. Example: items A 2.0, B 1.0 and A
            // 1.0 come out as A 1.0, A 2.0, B 1.0.
            System.Collections.Generic.IEnumerator<Valdano.Installation.SoftwareManagement.Module.Helper.TcInventoryItemWithAdditionalInfo> enumerator = System.Linq.Enumerable.Select(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(inventory, new System.Func<Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem, bool>(this.DisplayPackagesFilter)), ((Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem i) => i.DisplayName.ToString())), ((Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem i) => i.SemanticVersion)), ((Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem x) => {
                        // -1 marks that no size was computed and makes the view hide the size.
                        long packageSize = -1;
                        if (this.showAdditionalInfo) {
                            if (x.ItemType.Equals(Valdano.Installation.Interfaces.Services.Inventory.TeInventoryItemType.UifPackage)) {
                                packageSize = this.packageSizeCalculator.GetPackageSize(x.Id);
                            }
                        }
                        // A fix belongs to x when any of its dependencies names x's Id, ignoring
                        // case; a fix depending on "pkg.core" attaches to an item with Id
                        // "PKG.Core". A fix that depends on several packages appears under each of
                        // them.
                        System.Collections.Generic.List<Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem> fixesOfX = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(fixes, ((Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem f) => System.Linq.Enumerable.Any(f.Dependencies, ((Valdano.Installation.Interfaces.Services.Inventory.TcDependency d) => d.Package.Equals(x.Id, System.StringComparison.OrdinalIgnoreCase))))));
                        return new Valdano.Installation.SoftwareManagement.Module.Helper.TcInventoryItemWithAdditionalInfo(x, fixesOfX, packageSize);
                    })).GetEnumerator();
            try {
                for (
                ; enumerator.MoveNext(); 
                ) {
                    // Declared inside the loop body, so each posted lambda captures its own item
                    // rather than the enumerator's later value.
                    Valdano.Installation.SoftwareManagement.Module.Helper.TcInventoryItemWithAdditionalInfo item = enumerator.Current;
                    this.uiThread.UiThread.Post(new System.Threading.SendOrPostCallback(((object _) => {
                                this.installedPackages.Add(item);
                            })), null);
                }
            }
            finally {
                enumerator.Dispose();
            }
        }
        
        /// <summary>
        /// Null-safe test that the Installed bit is set in Status, whatever other flags are set
        /// alongside it.
        /// </summary>
        private static bool IsInstalled(Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem item) {
            return ((((object)(item)) != null) 
                        && (((int)(item.Status) & ((int)(Valdano.Installation.Interfaces.Services.Inventory.TeInventoryItemStatus.Installed))) 
                        == ((int)(Valdano.Installation.Interfaces.Services.Inventory.TeInventoryItemStatus.Installed))));
        }
        
        /// <summary>
        /// Decides which items appear at top level. Fix packages never do in either mode; they only
        /// appear nested under their base package through its Fixes list.
        /// </summary>
        private bool DisplayPackagesFilter(Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem item) {
            if (this.filterPackages) {
                // Filtered mode: Installed must be set but not together with UpdateAvailable, and
                // permanent items are dropped. Example: Status Installed passes, Installed plus
                // UpdateAvailable fails the second test, UpdateAvailable alone fails the first.
                return ((((Valdano.Installation.Interfaces.Services.Inventory.TeInventoryItemStatus.Installed & item.Status) == Valdano.Installation.Interfaces.Services.Inventory.TeInventoryItemStatus.Installed) 
                            && (((Valdano.Installation.Interfaces.Services.Inventory.TeInventoryItemStatus.Installed | Valdano.Installation.Interfaces.Services.Inventory.TeInventoryItemStatus.UpdateAvailable) & item.Status) 
                            != (Valdano.Installation.Interfaces.Services.Inventory.TeInventoryItemStatus.Installed | Valdano.Installation.Interfaces.Services.Inventory.TeInventoryItemStatus.UpdateAvailable))) 
                            && (!this.inventoryService.IsPermanent(item) && !item.IsFixPackage));
            }
            else {
                // Unfiltered mode keeps every installed non-fix item, including permanent ones and
                // ones with an update available.
                return (((Valdano.Installation.Interfaces.Services.Inventory.TeInventoryItemStatus.Installed & item.Status) == Valdano.Installation.Interfaces.Services.Inventory.TeInventoryItemStatus.Installed) 
                            && !item.IsFixPackage);
            }
        }
        
        /// <summary>
        /// Completion callback, called off the UI thread. EndInvoke rethrows whatever
        /// LoadInstalledPackages threw, so load errors surface in the catch below.
        /// </summary>
        private void LoadInstalledPackagesFinished(System.IAsyncResult iar) {
            // The AsyncResult returns the delegate BeginInvoke was called on, which is needed to
            // call EndInvoke.
            System.Action loadAction = ((System.Action)(((System.Runtime.Remoting.Messaging.AsyncResult)(iar)).AsyncDelegate));
            System.Windows.Application application = System.Windows.Application.Current;
            try {
                loadAction.EndInvoke(iar);
            }
            catch (System.Exception e) {
                this.logger.Error(e, "Could not retrieve installed packages");
                // Dispatcher.Invoke blocks this thread until the user closes the error box, so the
                // finally step runs only after that.
                application.Dispatcher.Invoke(new System.Action(() => Valdano.Installation.UserInterface.TcMessageBox.Show(SoftwareManagement.Module.Properties.Resources.MainWindow_Title, e.Message, e.ToString(), Valdano.Installation.Interfaces.TeUserInteractionChoices.Ok, Valdano.Installation.Interfaces.TeMessageBoxIcons.Error)));
            }
            finally {
                // Posted after every add from the load, so the progress window is hidden and Busy
                // cleared after both a plain load and the reload that follows an uninstall.
                this.uiThread.UiThread.Post(new System.Threading.SendOrPostCallback(((object _) => {
                            this.progressWindow.Hide();
                            this.Busy = false;
                        })), null);
            }
        }
        
        /// <summary>
        /// Command guard. A parameter of the wrong type is logged and disables the command instead
        /// of throwing; only null throws.
        /// </summary>
        private bool CanUninstall(object param) {
            if ((param == null)) {
                throw new System.ArgumentNullException("param");
            }
            Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem item = (param as Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem);
            if (((item == null) 
                        == true)) {
                this.logger.Error("Parameter for CanUninstall ({0}) is of wrong type ({1})", param, param.GetType().FullName);
                return false;
            }
            // A fix package can be removed only when the order service allows it for the fix's Id
            // and the Id of the package it fixes.
            if ((item.IsFixPackage 
                        && !this.fixPackageInstallationOrderService.CanUninstallFix(item.Id, item.FixesPackageId))) {
                return false;
            }
            // Permanent items and the item with Id "UIF" can never be uninstalled.
            return (!this.inventoryService.IsPermanent(item) && !item.EqualsId("UIF", true));
        }
        
        /// <summary>
        /// Runs on the UI thread when the command fires; a wrong-typed parameter only produces a
        /// log entry.
        /// </summary>
        private void DoUninstall(object param) {
            if ((param == null)) {
                throw new System.ArgumentNullException("param");
            }
            Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem item;
            if (((item = param as Valdano.Installation.Interfaces.Services.Inventory.TcInventoryItem) == null)) {
                this.logger.Error("Parameter for DoUninstall ({0}) is of wrong type ({1})", param, param.GetType().FullName);
                return;
            }
            // The resolver expands the single Delete request into a full plan that may include
            // further packages. The user confirms that expanded plan, and the installer runs the
            // same plan, not just the chosen item.
            System.Collections.Generic.List<Valdano.Installation.Interfaces.Services.Inventory.TcInventoryPlanItem> plan = System.Linq.Enumerable.ToList(this.dependencyResolver.AutoRemovePackagesWithProtection(new Valdano.Installation.Interfaces.Services.Inventory.TcInventoryPlanItem[] {
                                new Valdano.Installation.Interfaces.Services.Inventory.TcInventoryPlanItem(Valdano.Installation.Interfaces.Services.Inventory.TeInventoryAction.Delete, item)}, null));
            // One "Id (version)" entry per plan item, joined by a comma and a newline; a plan of A
            // 1.2.0 and B 3.0.0 shows "A (1.2.0)," and "B (3.0.0)" on two lines.
            string packagesToUninstall = string.Join(",\n", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(plan, ((Valdano.Installation.Interfaces.Services.Inventory.TcInventoryPlanItem i) => string.Format("{0} ({1})", i.Item.Id, i.Item.SemanticVersion)))));
            if ((Valdano.Installation.UserInterface.TcMessageBox.Show(SoftwareManagement.Module.Properties.Resources.MainWindow_Title, "The package(s) below will be uninstalled. Continue?", packagesToUninstall, (Valdano.Installation.Interfaces.TeUserInteractionChoices.Ok 
                            | Valdano.Installation.Interfaces.TeUserInteractionChoices.Cancel), Valdano.Installation.Interfaces.TeMessageBoxIcons.Warning) 
                        == Valdano.Installation.Interfaces.TeUserInteractionResult.Ok)) {
                // Busy and the progress window go up before the worker starts, so progress events
                // have a visible window to update. Both come down only when the follow-up reload
                // finishes.
                this.Busy = true;
                this.progressWindow.Show();
                // Execute runs on a thread-pool thread with AutoSolve dependency handling. The
                // lambda captures the same plan list the user just confirmed.
                new System.Action(() => this.packageInstaller.Execute(plan, Valdano.Installation.Component.Interface.TeDependencyHandling.AutoSolve, false)).BeginInvoke(new System.AsyncCallback(this.UninstallFinished), null);
            }
            else {
                this.logger.Info("Uninstallation canceled by user");
            }
        }
        
        /// <summary>
        /// Reloads in every case, success or failure, so the list reflects what the installer
        /// actually removed. An error is logged and shown first, blocking this thread until the box
        /// is closed.
        /// </summary>
        private void UninstallFinished(System.IAsyncResult iar) {
            System.Action uninstallAction = ((System.Action)(((System.Runtime.Remoting.Messaging.AsyncResult)(iar)).AsyncDelegate));
            try {
                uninstallAction.EndInvoke(iar);
            }
            catch (System.Exception e) {
                this.logger.Error(e, "Uninstallation failed");
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() => Valdano.Installation.UserInterface.TcMessageBox.Show(SoftwareManagement.Module.Properties.Resources.MainWindow_Title, e.Message, e.ToString(), Valdano.Installation.Interfaces.TeUserInteractionChoices.Ok, Valdano.Installation.Interfaces.TeMessageBoxIcons.Error)));
            }
            finally {
                this.LoadInstalledPackagesAsync();
            }
        }
        
        /// <summary>
        /// Opens the third-party license PDF below the Program Files folder by passing its path to
        /// Process.Start, which opens the file with its associated application. A missing file or
        /// no associated viewer throws, and the error is logged and shown here on the UI thread.
        /// </summary>
        private void DoShowLicenses() {
            string programFilesPath = CompatibilityHelpers.TcEnvironment.GetFolderPath(CompatibilityHelpers.TcEnvironment.SpecialFolder.ProgramFiles);
            string targetDirectory = System.IO.Path.Combine(programFilesPath, @"Valdano\Installation\Licenses\UIFThirdPartyLicenses.pdf");
            try {
                System.Diagnostics.Process.Start(targetDirectory);
            }
            catch (System.Exception e) {
                this.logger.Error(e, "Could not start process to show licenses");
                Valdano.Installation.UserInterface.TcMessageBox.Show(SoftwareManagement.Module.Properties.Resources.MainWindow_Title, e.Message, e.ToString(), Valdano.Installation.Interfaces.TeUserInteractionChoices.Ok, Valdano.Installation.Interfaces.TeMessageBoxIcons.Error);
            }
        }
        
        /// <summary>
        /// Copies installer progress into the progress window, using the current package's display
        /// name as the window title.
        /// </summary>
        private void ProgressCallback(int progressCurrent, int progressMax, string progressMessage, int packageIndex, int totalPackages, string packageDisplayName) {
            this.progressWindow.ProgressCurrent = progressCurrent;
            this.progressWindow.ProgressMax = progressMax;
            this.progressWindow.ProgressMessage = progressMessage;
            this.progressWindow.WindowTitle = packageDisplayName;
        }
        
        /// <summary>
        /// Handler for the newer event form: applies the same updates as ProgressCallback and adds
        /// the extra package info text.
        /// </summary>
        private void ProgressCallback3(int progressCurrent, int progressMax, string progressMessage, int packageIndex, int totalPackages, string packageDisplayName, string packageInfo) {
            this.ProgressCallback(progressCurrent, progressMax, progressMessage, packageIndex, totalPackages, packageDisplayName);
            this.progressWindow.PackageInfo = packageInfo;
        }
    }
}

namespace Valdano.Installation.SoftwareManagement.Module.Properties {
    
    /// <summary>
    /// Typed accessors for this module's resources. Each property looks its key up through one
    /// shared ResourceManager, using Culture.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        
        /// <summary>
        /// Created on the first access to ResourceManager and reused for every later lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Stays null until set; ResourceManager then uses the current UI culture for lookups.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Valdano.Installation.SoftwareManagement.Module.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string DoUninstall {
            get {
                return ResourceManager.GetString("DoUninstall", resourceCulture);
            }
        }
        
        public static string Generic_Cancel {
            get {
                return ResourceManager.GetString("Generic_Cancel", resourceCulture);
            }
        }
        
        public static string MainWindow_CouldNotFindFileOwner {
            get {
                return ResourceManager.GetString("MainWindow_CouldNotFindFileOwner", resourceCulture);
            }
        }
        
        public static string MainWindow_Licenses {
            get {
                return ResourceManager.GetString("MainWindow_Licenses", resourceCulture);
            }
        }
        
        public static string MainWindow_NoItems {
            get {
                return ResourceManager.GetString("MainWindow_NoItems", resourceCulture);
            }
        }
        
        public static string MainWindow_PackageFixes {
            get {
                return ResourceManager.GetString("MainWindow_PackageFixes", resourceCulture);
            }
        }
        
        public static string MainWindow_SearchDuration {
            get {
                return ResourceManager.GetString("MainWindow_SearchDuration", resourceCulture);
            }
        }
        
        public static string MainWindow_TheFileBelongsTo {
            get {
                return ResourceManager.GetString("MainWindow_TheFileBelongsTo", resourceCulture);
            }
        }
        
        /// <summary>
        /// Used as the caption of every message box the view model shows.
        /// </summary>
        public static string MainWindow_Title {
            get {
                return ResourceManager.GetString("MainWindow_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_Uninstall {
            get {
                return ResourceManager.GetString("MainWindow_Uninstall", resourceCulture);
            }
        }
        
        public static global::System.IO.UnmanagedMemoryStream scream2 {
            get {
                return ResourceManager.GetStream("scream2", resourceCulture);
            }
        }
    }
}

namespace Valdano.Installation.SoftwareManagement.Module.Helper {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Windows.Data;
    
    
    /// <summary>
    /// Formats a byte count as text with binary units for bindings; only boxed long values are
    /// accepted.
    /// </summary>
    [ValueConversion(typeof(long), typeof(string))]
    internal class TcByteCountToStringConverter : IValueConverter {
        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if ((value is long)) {
                return GetBytesReadable(((long)(value)));
            }
            else {
                throw new System.ArgumentException(string.Format("Argument \'{0}\' has to be of type \'{1}\'.", "value", typeof(long)));
            }
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new System.NotImplementedException();
        }
        
        /// <summary>
        /// Picks the largest unit that fits the absolute value and shifts by ten bits less than
        /// that unit needs, so the final divide by 1024 leaves a fraction. Example: 1,572,864 is at
        /// least 0x100000 (1,048,576), so the unit is MB; shifted right by 10 it is 1536, and
        /// divided by 1024 it is 1.5, giving "1.5 MB".
        /// </summary>
        private static string GetBytesReadable(long byteCount) {
            // The unit is chosen from the magnitude, but the shift and division act on the signed
            // value, so -2048 becomes "-2 KB".
            long absoluteByteCount = ((byteCount) 
                        < 0L 
                        ? -byteCount 
                        : byteCount);
            string suffix;
            double readable;
            if ((absoluteByteCount >= 0x1000000000000000L)) {
                suffix = "EB";
                readable = (byteCount >> 50);
            }
            else if ((absoluteByteCount >= 0x4000000000000L)) {
                suffix = "PB";
                readable = (byteCount >> 40);
            }
            else if ((absoluteByteCount >= 0x10000000000L)) {
                suffix = "TB";
                readable = (byteCount >> 30);
            }
            else if ((absoluteByteCount >= 0x40000000L)) {
                suffix = "GB";
                readable = (byteCount >> 20);
            }
            else if ((absoluteByteCount >= 0x100000L)) {
                suffix = "MB";
                readable = (byteCount >> 10);
            }
            else if ((absoluteByteCount >= 0x400)) {
                suffix = "KB";
                readable = byteCount;
            }
            else {
                // Below 1024 the raw count is shown, e.g. 500 gives "500 B".
                return byteCount.ToString("0 B");
            }
            readable = (readable / 1024);
            // "0.###" keeps at most three decimals and drops trailing zeros: 2048 prints as "2
            // KB", 1,310,720 as "1.25 MB". The space in the format separates number and unit.
            return (readable.ToString("0.### ") + suffix);
        }
    }
}

namespace Valdano.Installation.SoftwareManagement.Module.Helper {
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using Valdano.Installation.Interfaces.Services.Inventory;
    
    
    /// <summary>
    /// Chooses the data template for each entry in the package list.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    public class TcInventoryItemTemplateSelector : DataTemplateSelector {
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("StyleCop.CSharp.NamingRules", "SA1311:StaticReadonlyFieldsMustBeginWithUpperCaseLetter")]
        [global::System.ComponentModel.LocalizableAttribute(false)]
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            // FindResource needs an element to search from; without one, or without an item, no
            // template is chosen.
            FrameworkElement element = container as FrameworkElement;
            if (((element == null) 
                        || (item == null))) {
                return null;
            }
            // Wrapped items and plain inventory items both get the template keyed
            // InventoryItemWithFixesTemplate; FindResource throws if that key cannot be found from
            // the container.
            if ((item is TcInventoryItemWithAdditionalInfo)) {
                return (element.FindResource("InventoryItemWithFixesTemplate") as DataTemplate);
            }
            if ((item is TcInventoryItem)) {
                return (element.FindResource("InventoryItemWithFixesTemplate") as DataTemplate);
            }
            // Any other item type gets no template.
            return null;
        }
    }
}

namespace Valdano.Installation.SoftwareManagement.Module.Helper {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Xml.Linq;
    using Valdano.Installation.Interfaces.Services.Inventory;
    using Valdano.Installation.Interfaces.XmlHelpers;
    using Valdano.SemanticVersioning;
    
    
    /// <summary>
    /// Inventory item copy prepared for display, carrying the installed fixes that target it and an
    /// optional package size.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    internal class TcInventoryItemWithAdditionalInfo : TcInventoryItem {
        
        public List<TcInventoryItem> Fixes {
            get;
        }
        
        /// <summary>
        /// Lets the template show or hide the nested fix list.
        /// </summary>
        public bool FixesHasItems {
            get {
                return (Fixes.Count > 0);
            }
        }
        
        public long PackageSize {
            get;
        }
        
        /// <summary>
        /// Used by LoadInstalledPackages: copies the item with its own status and stores the
        /// matched fixes and the size, where -1 means no size was computed.
        /// </summary>
        public TcInventoryItemWithAdditionalInfo(TcInventoryItem item, List<TcInventoryItem> fixes, long packageSize) : 
                base(item, item.Status) {
            this.Fixes = fixes;
            this.PackageSize = packageSize;
        }
        
        public TcInventoryItemWithAdditionalInfo(string id, Version version, TcLocalizedString displayName, TeInventoryItemType itemType, Uri source, TeInventoryItemStatus status = TeInventoryItemStatus.None, IEnumerable<TcDependency> dependencies = null, IEnumerable<XElement> additionalInfo = null, TcLocalizedString description = null) : 
                base(id, new TcSemanticVersion(version), displayName, itemType, source, status, dependencies, additionalInfo, description) {
        }
        
        public TcInventoryItemWithAdditionalInfo(string id, TcSemanticVersion version, TcLocalizedString displayName, TeInventoryItemType itemType, Uri source, TeInventoryItemStatus status = TeInventoryItemStatus.None, IEnumerable<TcDependency> dependencies = null, IEnumerable<XElement> additionalInfo = null, TcLocalizedString description = null) : 
                base(id, version, displayName, itemType, source, status, dependencies, additionalInfo, description) {
        }
        
        public TcInventoryItemWithAdditionalInfo(string id, Version version, TcLocalizedString displayName, TeInventoryItemType itemType, Uri source, TeInventoryItemStatus status, IEnumerable<TcDependency> dependencies, IEnumerable<XElement> additionalInfo, TcLocalizedString description, string group) : 
                base(id, new TcSemanticVersion(version), displayName, itemType, source, status, dependencies, additionalInfo, description, group) {
        }
        
        public TcInventoryItemWithAdditionalInfo(string id, TcSemanticVersion version, TcLocalizedString displayName, TeInventoryItemType itemType, Uri source, TeInventoryItemStatus status, IEnumerable<TcDependency> dependencies, IEnumerable<XElement> additionalInfo, TcLocalizedString description, string group) : 
                base(id, version, displayName, itemType, source, status, dependencies, additionalInfo, description, group) {
        }
        
        public TcInventoryItemWithAdditionalInfo(XElement element) : 
                base(element) {
        }
        
        public TcInventoryItemWithAdditionalInfo(TcInventoryItem item, TeInventoryItemStatus status) : 
                base(item, status) {
        }
    }
}

namespace Valdano.Installation.SoftwareManagement.Module.Helper {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    
    
    /// <summary>
    /// Turns a package size into visibility. The -1 marker from LoadInstalledPackages gives Hidden,
    /// which keeps the element's space in the layout, and any other long, including zero, gives
    /// Visible; input that is not a long throws ArgumentException.
    /// </summary>
    [ValueConversion(typeof(long), typeof(Visibility))]
    public class TcLongToVisibiltyConverter : IValueConverter {
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("StyleCop.CSharp.NamingRules", "SA1311:StaticReadonlyFieldsMustBeginWithUpperCaseLetter")]
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if ((value is long)) {
                long size = ((long)(value));
                if ((size == -1)) {
                    return Visibility.Hidden;
                }
                return Visibility.Visible;
            }
            else {
                throw new System.ArgumentException(string.Format("Argument \'{0}\' has to be of type \'{1}\'.", "value", typeof(long)));
            }
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new System.NotImplementedException();
        }
    }
}

namespace Valdano.Installation.SoftwareManagement.Module.Helper {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows.Data;
    using Valdano.Installation.Interfaces.Services.Inventory;
    
    
    /// <summary>
    /// Returns the same pack URI to the product icon whatever item is bound, so every list entry
    /// shows the same icon.
    /// </summary>
    [ValueConversion(typeof(TcInventoryItem), typeof(string))]
    public class TcInventoryItemToIconConverter : IValueConverter {
        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            return @"pack://application:,,,/Valdano.Installation.UserInterface;component/Images/VALDANO.ico";
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new System.NotImplementedException();
        }
    }
}


namespace Valdano.Installation.SoftwareManagement.Module.ViewModels {
    using System.Collections.ObjectModel;
    using Valdano.Installation.Interfaces.Services.Inventory;
    using Valdano.Installation.SoftwareManagement.Module.Views;
    using Valdano.Utilities.MVVM;
    
    
    /// <summary>
    /// What the view needs from its view model: the bound package collection, a reload, file-owner
    /// lookup and the two ways to widen the displayed list.
    /// </summary>
    public interface TiMainWindowViewModel : TiViewModel<TiMainWindow>, TiViewModel {
        
        ObservableCollection<TcInventoryItem> InstalledPackages {
            get;
        }
        
        void LoadInstalledPackagesAsync();
        
        TcInventoryItem GetFileOwner(string filename);
        
        void ShowAllPackages();
        
        void ShowAdditionalItemInfo();
    }
}
