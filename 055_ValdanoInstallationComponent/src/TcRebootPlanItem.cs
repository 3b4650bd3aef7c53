/*
 * Describes one inventory item's entry in a reboot plan: its action, install state, exit code and
 * the folders used for it. Equality compares every property, while the hash code uses only Action
 * and Item, so equal objects always get the same hash.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Services.Inventory;

// ReSharper disable CheckNamespace
namespace Valdano.Installation.Component {
  internal class TcRebootPlanItem {
    public TcInventoryItem Item { get; set; }

    public TeInventoryAction Action { get; set; }

    public TeExitCode ExitCode { get; set; }

    public TeInstallState State { get; set; }

    public string TemporaryFolder { get; set; }

    public string RollbackFolder { get; set; }

    public string InstallerFolder { get; set; }

    public string CustomActionsFolder { get; set; }

    public string PackageRoot { get; set; }

    /// <summary>
    /// Leaves the five folder paths null until they are set, and those paths take part in equality.
    /// </summary>
    public TcRebootPlanItem(TcInventoryItem item, TeInventoryAction action, TeInstallState state, TeExitCode exitCode) {
      Item = item;
      Action = action;
      State = state;
      ExitCode = exitCode;
    }

    public override bool Equals(object obj) {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Requires the exact same runtime type, so an object of a derived type never equals a base
      // one.
      if (obj.GetType() != this.GetType()) return false;
      return Equals((TcRebootPlanItem) obj);
    }

    public override int GetHashCode() {
      unchecked
      {
        // The properties are settable, so changing Item or Action after adding the object to a
        // hash-based collection changes its hash.
        return (Action.GetHashCode() * 397) ^ (Item != null ? Item.GetHashCode() : 0);
      }
    }

    public bool Equals(TcRebootPlanItem other) {
      if (ReferenceEquals(null, other)) return false;

      // Folder paths are compared ordinally and case-sensitively; Item is compared through its own
      // Equals.
      return string.Equals(TemporaryFolder, other.TemporaryFolder) &&
             string.Equals(RollbackFolder, other.RollbackFolder) && 
             string.Equals(InstallerFolder, other.InstallerFolder) && 
             string.Equals(CustomActionsFolder, other.CustomActionsFolder) && 
             string.Equals(PackageRoot, other.PackageRoot) &&
             Equals(Item, other.Item) && 
             Equals(Action, other.Action) &&
             Equals(ExitCode, other.ExitCode) && 
             Equals(State, other.State);
    }
  }
}
