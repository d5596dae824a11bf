/*
 * Separates scanner input from typing by timing. A character arriving within 50 ms of the previous
 * one is swallowed into the buffer; a slower one restarts the buffer and passes through. TryTake,
 * called on Enter, returns the buffered code when the buffer holds at least 4 characters and the
 * last one came within 200 ms.
 */
using System;
using System.Text;

namespace GarviLio.Pro.Core.Shared;

public sealed class BarcodeScanBuffer
{
    public const int MaxCharGapMs = 50;
    public const int EnterGapMs = 200;
    public const int MinLength = 4;

    private readonly StringBuilder _buffer = new();
    private DateTime _lastCharAt = DateTime.MinValue;

    public ScanCharAction Push(char value, DateTime now)
    {
        var fastSinceLast = (now - _lastCharAt).TotalMilliseconds <= MaxCharGapMs;
        _lastCharAt = now;

        if (!fastSinceLast)
        {
            _buffer.Clear();
            _buffer.Append(value);
            return ScanCharAction.PassThrough;
        }

        // Length 1 means the only buffered character was passed through earlier. Example:
        // characters at 0, 20 and 40 ms return PassThrough, SwallowAndUndoStray and Swallow, so
        // the caller removes the stray first one.
        var wasEmpty = _buffer.Length == 1;
        _buffer.Append(value);
        return wasEmpty ? ScanCharAction.SwallowAndUndoStray : ScanCharAction.Swallow;
    }

    public bool TryTake(DateTime now, out string code)
    {
        code = _buffer.ToString();
        var enterFresh = (now - _lastCharAt).TotalMilliseconds <= EnterGapMs;
        // The buffer is cleared whether or not a code is returned, so a rejected scan cannot leak
        // into the next one.
        _buffer.Clear();
        if (code.Length < MinLength || !enterFresh)
        {
            code = "";
            return false;
        }

        return true;
    }
}
