/*
 * Measures elapsed time with the Windows high-resolution counter through kernel32. The constructor
 * reads the counter frequency once and records a starting count. Restart moves the start to now,
 * and the elapsed methods divide the tick difference by the cached frequency.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class PerformanceTimer
{
    private long startCount;
    private long frequency;

    [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
    private static extern int QueryPerformanceCounter(ref long count);

    [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceFrequency")]
    private static extern int QueryPerformanceFrequency(ref long frequency);

    public PerformanceTimer()
    {
        // The frequency is read once and cached, and both elapsed methods divide by this cached
        // value.
        this.SetFrequency(this.ReadFrequency());
        this.Restart();
    }

    public void Restart()
    {
        this.SetStartCount(this.ReadCounter());
    }

    public float ElapsedMilliseconds()
    {
        // The tick difference is divided by the ticks per second and scaled to milliseconds. For
        // example, 3,000,000 ticks at 10,000,000 per second give 0.3 s, or 300 ms. Both values
        // pass through float, so very long intervals lose precision.
        return (float)(this.ReadCounter() - this.GetStartCount()) / (float)this.GetFrequency() * 1000f;
    }

    public float ElapsedSeconds()
    {
        return (float)(this.ReadCounter() - this.GetStartCount()) / (float)this.GetFrequency();
    }

    private long ReadCounter()
    {
        long count = 0L;
        // These APIs return zero on failure, and each read turns that into a NotSupportedException
        // instead of returning a count.
        if (QueryPerformanceCounter(ref count) == 0)
        {
            throw new NotSupportedException(StringTable.GetUnsigned(328284969));
        }
        return count;
    }

    private long ReadFrequency()
    {
        long value = 0L;
        if (QueryPerformanceFrequency(ref value) == 0)
        {
            throw new NotSupportedException(StringTable.GetUnsigned(328284901));
        }
        return value;
    }

    private long GetStartCount()
    {
        return this.startCount;
    }

    private void SetStartCount(long value)
    {
        this.startCount = value;
    }

    private long GetFrequency()
    {
        return this.frequency;
    }

    private void SetFrequency(long value)
    {
        this.frequency = value;
    }
}
