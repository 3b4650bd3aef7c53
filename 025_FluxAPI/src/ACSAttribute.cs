using System;

namespace Flux.API
{
    /// <summary>
    /// Tags an API class with its numeric class code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CSAttribute : Attribute
    {
        public CSAttribute(int code) => Code = code;

        public readonly int Code;
    }
}
