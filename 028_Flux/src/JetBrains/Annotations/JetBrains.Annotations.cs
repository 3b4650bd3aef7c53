/*
 * Declares two code-analysis attributes that mark code as used even without visible references.
 * MeansImplicitUse goes on other attributes, so that whatever those attributes mark also counts as
 * used. Each attribute holds two flag values set at construction. Every shorter constructor chains
 * to the two-argument one and fills in Default for the flags it omits.
 */
using System;

namespace JetBrains.Annotations;

[AttributeUsage(AttributeTargets.All)]
internal sealed class UsedImplicitlyAttribute : Attribute {
  public UsedImplicitlyAttribute() : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default) { }
  public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags) : this(useKindFlags, ImplicitUseTargetFlags.Default) { }
  public UsedImplicitlyAttribute(ImplicitUseTargetFlags targetFlags) : this(ImplicitUseKindFlags.Default, targetFlags) { }
  public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags) {
    UseKindFlags = useKindFlags;
    TargetFlags = targetFlags;
  }

  public ImplicitUseKindFlags UseKindFlags { get; }
  public ImplicitUseTargetFlags TargetFlags { get; }
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Parameter | AttributeTargets.GenericParameter)]
public sealed class MeansImplicitUseAttribute : Attribute {
  public MeansImplicitUseAttribute() : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default) { }
  public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags) : this(useKindFlags, ImplicitUseTargetFlags.Default) { }
  public MeansImplicitUseAttribute(ImplicitUseTargetFlags targetFlags) : this(ImplicitUseKindFlags.Default, targetFlags) { }
  public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags) {
    UseKindFlags = useKindFlags;
    TargetFlags = targetFlags;
  }

  [UsedImplicitly] public ImplicitUseKindFlags UseKindFlags { get; }
  [UsedImplicitly] public ImplicitUseTargetFlags TargetFlags { get; }
}
