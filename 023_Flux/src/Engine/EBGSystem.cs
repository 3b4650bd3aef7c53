using System;

namespace Flux;

public enum EBGSystem { T6Axis=6, T2Axis=2, T4Axis=4, T5Axis=5, T5AxisTandem=7, T2AxisTandem=8, T4AxisTandem=9, T6AxisTandem=10 }
