using System.Collections.Generic;

namespace Flux;

/// <summary> Published by an object that wants to host a non-central Sheaf tree. </summary>
public interface ISheafSite
{
    /// <summary>
    /// SHParent chains sites into a tree; null marks the top.
    /// </summary>
    string SHName { get; }

    Dictionary<SH, object> SHDict { get; set; }
    ISheafSite? SHParent { get; }
}
