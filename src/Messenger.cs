/*
 * Registers, removes and calls three-argument callbacks by event name in a dictionary shared with
 * MessengerInternal, so every messenger arity uses one table. MessengerInternal is consulted
 * before each add, remove and broadcast. Broadcasting a name with no entry does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Manages listeners and broadcasts events.
/// </summary>
public static class Messenger<T, U, V>
{
    public static void AddListener(string eventType, Callback<T, U, V> handler)
    {
        MessengerInternal.OnListenerAdding(eventType, handler);
        // The dictionary indexer throws on a missing key, so this read relies on OnListenerAdding
        // having created the entry first.
        eventTable[eventType] = (Callback<T, U, V>)eventTable[eventType] + handler;
    }

    public static void RemoveListener(string eventType, Callback<T, U, V> handler)
    {
        // The delegate is subtracted only when OnListenerRemoving approves, and OnListenerRemoved
        // runs after it.
        if (MessengerInternal.OnListenerRemoving(eventType, handler))   {
            eventTable[eventType] = (Callback<T, U, V>)eventTable[eventType] - handler;
            MessengerInternal.OnListenerRemoved(eventType);
        }      
    }

    public static void Broadcast(string eventType, T arg1, U arg2, V arg3)
    {
        Broadcast(eventType, arg1, arg2, arg3, MessengerInternal.DEFAULT_MODE);
    }

    public static void Broadcast(string eventType, T arg1, U arg2, V arg3, MessengerMode mode)
    {
        MessengerInternal.OnBroadcasting(eventType, mode);
        Delegate d;
        if (eventTable.TryGetValue(eventType, out d))
        {
            Callback<T, U, V> callback = d as Callback<T, U, V>;
            if (callback != null)
            {
                callback(arg1, arg2, arg3);
            }
            else
            {
                // A stored delegate of another type fails the cast above and is turned into an
                // exception instead of being skipped.
                throw MessengerInternal.CreateBroadcastSignatureException(eventType);
            }
        }
    }

    private static Dictionary<string, Delegate> eventTable = MessengerInternal.eventTable;
}
