/*
 * Keeps a stack of command sets for a CmdPanel, each pairing an ECmd array with the CmdHandler
 * that mounted it and an optional default. The top entry decides what the panel shows. Unmounting
 * restores the new top, or ECmd.MainCmds once the stack is empty. Requests arrive as direct calls
 * or as commands routed through the handler the constructor registers with PX, and unloading the
 * panel unmounts every entry.
 */
using PocketDradetor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor.Controls
{
    /// <summary>
    /// Handles command masking for CmdPanel
    /// </summary>
    public class CmdHost
    {
        // ******************* Fields
        private bool mDisposed;
        public readonly CmdPanel Panel = new CmdPanel();
        private readonly List<Data> mCmdStack = new List<Data>();
        public CmdHost()
        {
            PX.AddCmdHandler(OnCommand);
            Panel.Unloaded += (a, b) => Dispose();
        }

        // ******************* Attributes

        public ECmd[] Cmds => Panel.Cmds;

        public ECmd SelectedCmd { get=> Panel.SelectedCmd;set=>Panel.SelectedCmd=value; }

        public bool Contains(ECmd cmd)=>Cmds?.Contains(cmd)??false;

        protected virtual bool OnCommand(ECmd cmd, object[] args)
        {
            if (mDisposed) return false;
            switch (cmd)
            {
                case ECmd.MountCmds:
                {
                    // Expects [0] a sequence of ECmd, [1] the CmdHandler and an optional [2]
                    // default. Bad arguments here return false, whereas the cases below throw on
                    // an empty argument array.
                    if (args.Length<2)                                                       return false;    
                    if (!args[0].IsEnumerableOf(out IEnumerable<ECmd> cmds))                 return false;
                    if (args[1] is not CmdHandler handler)                                   return false;
                    ECmd defaultCmd=ECmd.None;
                    if (args.Length > 2) defaultCmd=(ECmd)args[2];

                    MountCmds(cmds.ToArray(), handler, defaultCmd);
                    return true;
                }
                case ECmd.UnmountCmds:
                {
                    if (args.Length<1) throw new ArgumentException(XLator.XL(Str.UnsupportedCmd));
                    
                    UnmountCmds((CmdHandler)args[0]);
                    return true;
                }

                case ECmd.Enable:
                case ECmd.Disable:
                {
                    if (args.Length<1) throw new ArgumentException(XLator.XL(Str.UnsupportedCmd));
                    
                    // args[0] is the command to toggle, and this case falls through to the final
                    // return false.
                    Panel.SetEnabled((ECmd)args[0], cmd==ECmd.Enable);
                    break;
                }
            }
            return false;
        }
        /// <summary>
        /// A handler not on the stack is pushed and its commands are shown with a forced refresh. A
        /// handler mounted again has its commands and default replaced in place, and the panel
        /// refreshes, unforced, only if that entry is on top. Example: with stack [A, B], mounting
        /// A again just stores its new array until B is unmounted.
        /// </summary>
        public void MountCmds(ECmd[] cmds, CmdHandler handler, ECmd defaultCmd=ECmd.None, bool fireDefault=false)
        {
            if (Panel==null) return;

            bool update=true, refresh=false;
            bool forceRefresh=true;
            // When the panel has no command array, the search is skipped and a new entry is
            // pushed.
            if (Panel.Cmds!=null)
            {
                for (int i=0;mCmdStack.Count>0 && i<mCmdStack.Count; i++)
                {
                    if (mCmdStack[i].Handler == handler)
                    {
                        mCmdStack[i].Mode=defaultCmd;
                        mCmdStack[i].Cmds=cmds;
                        update=false;
                        refresh=i==mCmdStack.Count-1;
                        if (!refresh) break;
                        forceRefresh=false;
                        break;
                    }
                }
            }
            if (update)
            {
                mCmdStack.Add(new Data(cmds,handler,defaultCmd));
                refresh=true;
            }

            if (refresh)
            {
                Panel.SetCmds(cmds, forceRefresh);
            }

            PX.AddCmdHandler(handler);

            // The default applies only if it is in the new array. fireDefault issues it through PX
            // instead of selecting it.
            if (defaultCmd!=ECmd.None && cmds.Contains(defaultCmd))
            {
                if (fireDefault)
                {
                    PX.IssueCmd(defaultCmd);
                }else Panel.SelectedCmd=defaultCmd;
            }
        }
        /// <summary>
        /// Removes the top-most entry for the handler, and an unknown handler is a no-op. The panel
        /// is re-set with a forced refresh from the new top even when the removed entry lay below
        /// it, and that top's stored default is selected again.
        /// </summary>
        public void UnmountCmds(CmdHandler handler)
        {
            if (mCmdStack.Count==0) return;

            int index=-1;
            for (int i=mCmdStack.Count-1;i>=0;i--)
            {
                if (mCmdStack[i].Handler==handler)
                {
                    index=i;
                    break;
                }
            }
            if (index<0) return;

            PX.RemoveHandler(mCmdStack[index].Handler);
            mCmdStack.RemoveAt(index);

            if (mCmdStack.Count==0)
            {
                Panel.SetCmds(new ECmd[]{ECmd.MainCmds}, true);
                return;
            }

            Data latest=mCmdStack.Last();

            Panel.SetCmds(latest.Cmds, true);
            if (latest.Mode!=ECmd.None)
            {
                Panel.SelectedCmd=latest.Mode;
            }
        }
        private void Dispose()
        {
            if (mDisposed) return;
            // Each call removes the entry at i, which is the last in the list and so the first one
            // found for its handler. This keeps i in step with the shrinking list.
            for (int i=mCmdStack.Count-1;i>=0;i--)
            {
                UnmountCmds(mCmdStack[i].Handler);
            }
            PX.RemoveHandler(OnCommand);
            mDisposed=true;
        }
        private class Data
        {
            internal ECmd[] Cmds;
            public readonly CmdHandler Handler;
            public ECmd Mode;
            public Data(ECmd[] cmds, CmdHandler handler, ECmd mode)
            {
                Cmds=cmds;
                Handler=handler;
                Mode=mode;
            }
        }
    }
}
