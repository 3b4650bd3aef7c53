/*
 * Lists the command tags a method serves; CmdRouter matches requested tags against CmdTag.
 */
using System;
using System.Windows;

namespace Dradetor
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public sealed class CmdSinkAttribute: Attribute
    {
        internal readonly string[] CmdTag;
        public CmdSinkAttribute(params string[] cmdtag) { CmdTag = cmdtag; }
    }
}
