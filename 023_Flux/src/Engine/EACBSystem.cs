using System;

namespace Flux;

public enum EACBSystem { None, Disk, Laser, Classic, Wireless, Unknown = 10 }
