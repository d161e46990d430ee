/*
 * Two process-wide linked lists of ObjectState, Pending and Completed, each guarded by its own
 * lock object. The enqueue methods append under that lock, so code that reads or removes entries
 * must take the same lock.
 */
using System;
using System.Collections.Generic;

public sealed class WorkQueues
{
    /// <summary>
    /// Instances hold no state; every member is static.
    /// </summary>
    public WorkQueues()
    {
    }
    public static object PendingLock = new Object();
    public static LinkedList<ObjectState> Pending = new LinkedList<ObjectState>();

    public static object CompletedLock = new Object();
    public static LinkedList<ObjectState> Completed = new LinkedList<ObjectState>();
    public static void EnqueuePending(ObjectState request)
    {
        lock (PendingLock)
        {
            Pending.AddLast(request);
        }
    }
    static internal void EnqueueCompleted(ObjectState q)
    {
        lock (CompletedLock)
        {
            Completed.AddLast(q);
        }
    }
}
