using System;

namespace Flux;

public enum EAfterCut : byte { None, WireAuto, ScrapCut, Wire1, Wire2, Wire3 }
