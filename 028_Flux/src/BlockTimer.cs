/*
 * Times a using block, passing its formatted label to BA.StopTiming on dispose.
 */
using System;

namespace Flux;

public sealed class BlockTimer : IDisposable {
    private string mText;
    public BlockTimer(string fmt, params object[] args) { mText = string.Format(fmt, args); BA.StartTiming(); }
    public void Dispose() => BA.StopTiming(mText);
}
