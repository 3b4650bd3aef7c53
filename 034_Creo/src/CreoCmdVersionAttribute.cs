/*
 * Assembly-level attribute that carries one version string, set for example in AssemblyInfo; it
 * may appear at most once per assembly.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
[ComVisible(true)]
public sealed class CreoCmdVersionAttribute : System.Attribute
{
    public string Version { get; set; }
    public CreoCmdVersionAttribute(string version)
    {
        this.Version = version;
    }
}
