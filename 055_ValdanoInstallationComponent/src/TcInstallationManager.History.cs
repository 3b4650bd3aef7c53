using Valdano.SemanticVersioning;
using System;
using System.Linq;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Services.Inventory;

namespace Valdano.Installation.Component {
  /// <summary>
  /// Single entry in history
  /// </summary>
  public struct TsHistoryEntry {
    /// <summary>
    /// Timestamp of event
    /// </summary>
    public DateTime Timestamp;
    /// <summary>
    /// Which Changes were made
    /// </summary>
    public TeInventoryAction Action;
    /// <summary>
    /// Version from Item
    /// </summary>
    public TcSemanticVersion Version;
    /// <summary>
    /// Version from previous item (Null if installed)
    /// </summary>
    public TcSemanticVersion UpgradeVersion;
    /// <summary>
    /// Which Path was used
    /// </summary>
    public string InstallSource;
    /// <inheritdoc/>
    public override string ToString() {
      // UpgradeVersion is set only for upgrades, giving for example "Upgrade 1.0.0 => 2.0.0
      // (timestamp)"; otherwise just the version is shown.
      if (UpgradeVersion != null) {
        return $"{Action} {UpgradeVersion} => {Version} ({Timestamp})";
      }
      return $"{Action} {Version} ({Timestamp})";
    }
  }
}
