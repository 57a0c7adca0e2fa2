using System.Diagnostics;

namespace CyreMex.Avalonia.Services.WebRTC;

/// <summary>
/// Shared RTP clock base for deterministic timestamp computation.
/// Tracks session start time and converts elapsed time to RTP timestamp units.
/// </summary>
public sealed class RtpClock
{
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private DateTime _epoch = DateTime.UtcNow;

    /// <summary>
    /// Compute RTP timestamp from the elapsed time since session start.
    /// Converts Stopwatch ticks to RTP ticks using the clock rate ratio.
    /// </summary>
    public uint GetTimestamp(uint clockRate)
    {
        // Overflows the 32-bit range and wraps, as RTP timestamps should; at 90000 Hz that happens
        // after about 13.25 hours.
        return (uint)(ulong)((double)_stopwatch.ElapsedTicks / Stopwatch.Frequency * clockRate);
    }

    /// <summary>
    /// Compute NTP wall-clock timestamp for RTCP SR packets.
    /// NTP seconds = wall-clock unix seconds + 2208988800 (epoch offset, 1900 -> 1970).
    /// NTP fraction = sub-second fraction with 2^32 resolution (~232 picoseconds).
    /// Wall-clock time is the session epoch plus the Stopwatch elapsed time.
    /// </summary>
    public (uint seconds, uint fraction) GetNtpTimestamp()
    {
        // Wall time is the epoch plus monotonic elapsed time, so system clock changes after Reset
        // do not move the NTP value.
        var now = _epoch + _stopwatch.Elapsed;
        // Offset from 1900-01-01 (NTP) to 1970-01-01 (Unix) = 2208988800 seconds
        var ntpSeconds = (uint)(new DateTimeOffset(now).ToUnixTimeSeconds() + 2208988800L);
        // Fractional part: ticks within second -> 32-bit fraction of NTP timestamp
        var ticksInSecond = now.Ticks % TimeSpan.TicksPerSecond;
        // ticksInSecond is below 10^7, so shifting by 32 stays within a long; example: 5,000,000
        // ticks gives 2^31, half a second.
        var fraction = (uint)((ticksInSecond << 32) / TimeSpan.TicksPerSecond);
        return (ntpSeconds, fraction);
    }

    /// <summary>
    /// Resets the clock epoch. Call only at session start, not per-frame.
    /// </summary>
    public void Reset()
    {
        // Epoch and stopwatch are reset together; resetting only one would put the NTP and RTP
        // clocks out of step.
        _epoch = DateTime.UtcNow;
        _stopwatch.Restart();
    }
}
