/*
 * Attribute for classes, properties and fields that carries a Tag, either an int or an enum value,
 * and a Width that starts at 20. Semantics is worked out on first read from a SemanticsAttribute
 * on the enum member named by Tag, and is None when there is none; the setter can override it.
 */
using System;
using JetBrains.Annotations;
using System.Reflection;

namespace Flux;

[AttributeUsage(AttributeTargets.Class|AttributeTargets.Property|AttributeTargets.Field)]
[MeansImplicitUse]
public sealed class RepAttribute : Attribute
{
    /// <param name="tag">Code to identify this property. Zero or perhaps negative for collections.
    ///  </param>
    public RepAttribute(int tag)
    {
        Tag=tag;
        Width=20;
    }

    public RepAttribute(object e)
    {
        // The cast throws if e is not an enum value.
        Tag=(Enum)e;
        Width=20;
    }
    
    public readonly object Tag;
    public ESemantics Semantics
    {
        get
        {
            // Unknown marks a value not yet computed. Setting None first ensures the lookup runs
            // only once, even when no attribute is found.
            if(mSem==ESemantics.Unknown)
            {
                mSem=ESemantics.None;
                if(Tag is Enum) {
                    var members = Tag.GetType().GetMember(Tag.ToString());
                    var attr = members[0].GetCustomAttribute<SemanticsAttribute>();
                    if (attr != null)
                        mSem = attr.Value;
                }
            }
            return mSem;
        }
        set=>mSem=value;
    }

    ESemantics mSem=ESemantics.Unknown;
    public bool AutoInclude { get; set; }
    public int Width { get; set; }
}
