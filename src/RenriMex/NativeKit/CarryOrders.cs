/*
 * Gives an agent a task while the agent sits in a shared issuing set, so the queue watch can
 * recognise the enqueue as the carry code's own.
 */
using System.Collections.Generic;
using Ascent.AI;
using Ascent.Entities;

namespace RenriMex.NativeKit;

// The single lane through which the carry code gives an agent a task itself,
// so the order watch can tell its own orders from foreign ones.
public static class CarryOrders
{
    private const string IssuingKey = "renrimex.native.orders.issuing";

    public static bool IsIssuing(Agent a)
    {
        var set = Shared.Get<HashSet<object>>(IssuingKey);
        lock (set) return a != null && set.Contains(a);
    }

    // Give `a` a task and make it the one the engine acts on: enqueue at the
    // head with clearPrevious. If an equivalent task is already active, that
    // one is returned instead.
    public static Task Give(Agent a, Task t)
    {
        if (a == null || t == null) return t;
        var set = Shared.Get<HashSet<object>>(IssuingKey);
        // The agent is marked only for the duration of Enqueue, and the finally block unmarks it
        // even when Enqueue throws.
        lock (set) set.Add(a);
        try { a.Tasks.Enqueue(t, clearPrevious: true); }
        finally { lock (set) set.Remove(a); }
        var head = a.ActiveTask;
        if (head != null && !ReferenceEquals(head, t))
        {
            try
            {
                // Returning the equivalent head keeps the caller's stored task equal to
                // ActiveTask, so it is not mistaken for an interruption.
                if (head.IsEquivalent(t)) return head;
            }
            catch {}
        }
        return t;
    }
}
