/*
 * Defers actions through a synchronization context: Exec appends the instance to a shared static
 * FIFO and posts one ExecNext, which pops and runs the head; with no context, the action runs at
 * once.
 */
using System;
using System.Threading;

namespace Flux;

public class LazyCall(Action act) {
    readonly Action mAction = act;

    bool mPending;

    LazyCall mNext;

    static readonly object sLock = new();

    public void Exec() {
        SynchronizationContext ctx = BA.SyncContext;
        if(ctx == null) {
            mAction();
            return;
        }

        lock(sLock) {
            // An instance already queued is not added again, so repeated Exec calls collapse into
            // one run.
            if(mPending)
                return;

            if(sTail != null)
                sTail.mNext = this;
            else
                sHead = this;

            sTail = this;
            mPending = true;
            ctx.Post(ExecNext, null);
        }
    }

    static LazyCall sHead, sTail;

    static void ExecNext(object obj) {
        Action act;
        lock(sLock) {
            if(sHead == null)
                return;

            LazyCall item = sHead;
            act = item.mAction;

            // With one item queued, clearing the tail lets the next Exec set a new head.
            if(sTail == sHead)
                sTail = null;

            sHead = item.mNext;
            item.mNext = null;
            item.mPending = false;
        }

        // This runs outside the lock, and the pending flag is already cleared, so the action may
        // queue itself again.
        act();
    }
}
