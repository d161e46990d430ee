/*
 * Tracks pooled memory with two counters kept under one lock. Allocated grows when a new item or
 * array is created, while Pooled rises on return and falls on reuse, so their difference is the
 * amount in use. ArrayPool keeps power-of-two buckets of arrays counted in elements, and
 * ObjectPool keeps one stack of single objects counted one each. The Empty types have no members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

public class PoolBase<T> where T : new()
{
    protected object SyncLock = new Object();
    /// <summary>
    /// Starts at 1 and only grows, so UsagePercent never divides by zero. In ArrayPool it counts
    /// elements, not arrays.
    /// </summary>
    public uint Allocated = 1;
    public uint Pooled;
    /// <summary>
    /// Returns 1, so every byte figure equals the element count. The megabyte figures divide by
    /// 1,000,000.
    /// </summary>
    public int BytesPerItem()
    {
        return 1;
    }

    public uint InUseCount()
    {
        return Allocated - Pooled;
    }
    public double InUseMegabytes()
    {
        return InUseBytes() / 1000000.0;
    }

    public uint InUseBytes()
    {
        return (uint)(InUseCount() * BytesPerItem());
    }
    public double AllocatedMegabytes()
    {
        return AllocatedBytes() / 1000000.0;
    }

    public int AllocatedCount()
    {
        return (int)Allocated;
    }
    public int AllocatedBytes()
    {
        return AllocatedCount() * BytesPerItem();
    }
    public double UsagePercent()
    {
        return ((double)InUseCount() / (double)AllocatedCount()) * 100.0;
    }

    /// <summary>
    /// Picks units by allocated count. Above 10,000,000 both counts are divided by 1,000,000 and
    /// labelled mb, above 10,000 they are divided by 1,000 and labelled kb, and otherwise they are
    /// shown raw as b, all with truncating integer division. Example: 12,000 in use of 25,000 gives
    /// 12, the table string, 25, then kb (48%).
    /// </summary>
    public string GetSummary()
    {
        if (AllocatedCount() > 10000000)
        {
            return (InUseCount() / 1000000) + StringTable.DecodeString(328279050) + (AllocatedCount() / 1000000) + "mb (" + UsagePercent().ToString("0.#") + "%)";
        }
        else if (AllocatedCount() > 10000)
        {
            return (InUseCount() / 1000) + StringTable.DecodeString(328279050) + (AllocatedCount() / 1000) + "kb (" + UsagePercent().ToString("0.#") + "%)";
        }
        return (InUseCount() / 1) + StringTable.DecodeString(328279050) + (AllocatedCount() / 1) + "b (" + UsagePercent().ToString("0.#") + "%)";
    }
}

public class ArrayPool<T> : PoolBase<T> where T : new()
{
    /// <summary>
    /// Bucket i holds arrays of length (1 &lt;&lt; i) &gt;&gt; 1. Bucket 0 holds empty arrays,
    /// bucket 1 length 1 and bucket 4 length 8, up to length 16,384 in bucket 15.
    /// </summary>
    public Stack<T[]>[] Buckets = new Stack<T[]>[16];

    public ArrayPool()
    {

    }

    public T[] RentArray(int n)
    {
        lock(SyncLock)
        {
            try
            {
                byte index = 0;
                // Finds the smallest bucket whose length is at least n. For n = 5 the loop stops
                // at index 4, size 8, and for n = 0 it stops at index 0, size 0.
                while ((n <= 1 << index >> 1) == false)
                    index++;
                int size = 1 << index >> 1;
                T[] arr = null;
                if (Buckets[index] != null && Buckets[index].Count > 0)
                {
                    Pooled -= (uint)size;
                    arr = Buckets[index].Pop();
                    // Resets reused arrays to default(T), so a renter never sees values left by an
                    // earlier one.
                    for (int i = 0; i < arr.Length; i++)
                    {
                        arr[i] = default(T);
                    }
                    return arr;
                }
                arr = new T[size];
                Allocated += (uint)size;
                return arr;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }

    public void ReturnArray(ref T[] arr)
    {
        try
        {
            lock(SyncLock)
            {
                if (arr != null)
                {
                    byte index = 0;
                    // Uses the same rounding as RentArray, so an array of length 8 goes back to
                    // bucket 4.
                    while ((arr.Length <= 1 << index >> 1) == false)
                        index++;
                    if (Buckets[index] == null)
                        Buckets[index] = new Stack<T[]>();
                    Buckets[index].Push(arr);
                    Pooled += (uint)arr.Length;
                    // Clears the caller's reference through ref, so only the pool holds the array.
                    arr = null;
                }
            }
        }
        catch (Exception e)
        {
            throw new Exception("Failed to destroy an array object", e);
        }
    }
}

public sealed class EmptyTypeOne{
}
public sealed class EmptyTypeTwo{
}
public sealed class EmptyTypeThree{
}
public sealed class EmptyTypeFour{
}
public sealed class EmptyTypeFive{
}
public sealed class EmptyTypeSix{
}
public class ObjectPool<T> : PoolBase<T> where T : new()
{
    /// <summary>
    /// Starts with a capacity of 10,000 entries, and the stack still grows past that.
    /// </summary>
    public Stack<T> Items = new Stack<T>(10000);

    public T Rent()
    {
        lock(SyncLock)
        {
            if (Items.Count > 0)
            {
                Pooled--;
                T obj = Items.Pop();
                return obj;
            }
            T t = new T();
            Allocated++;
            return t;
        }
    }

    /// <summary>
    /// Ignores null and leaves Pooled unchanged in that case. Otherwise it sets the caller's
    /// variable to default.
    /// </summary>
    public void Return(ref T t)
    {
        lock(SyncLock)
        {
            if (t != null)
            {
                Items.Push(t);
                Pooled++;
                t = default(T);
            }
        }
    }
}
