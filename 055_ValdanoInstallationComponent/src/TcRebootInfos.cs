// ReSharper disable CheckNamespace

namespace Valdano.Installation.Component {
  /// <summary>
  /// Plain holder with settable properties and no logic of its own.
  /// </summary>
  internal class TcRebootInfos {
    public TcRebootPlanItem[] RebootPlanItems { get; set; }
    public int IndexOfRebootPackage { get; set; }
  }
}
