/*
 * The event bus's shared table and rules, and the messengers for zero to two arguments (three is in
 * Messenger.cs). A listener must match the signature already registered under its name; with
 * REQUIRE_LISTENER a broadcast that nobody listens to throws, the default mode lets it pass.
 */
using System;
using System.Collections.Generic;

public class BroadcastException : Exception
{
    public BroadcastException(string msg) : base(msg) { }
}

public class ListenerException : Exception
{
    public ListenerException(string msg) : base(msg) { }
}

internal static class MessengerInternal
{
    public static readonly Dictionary<string, Delegate> eventTable = new Dictionary<string, Delegate>();
    public static readonly MessengerMode DEFAULT_MODE = MessengerMode.DONT_REQUIRE_LISTENER;

    public static void OnListenerAdding(string eventType, Delegate listenerBeingAdded)
    {
        Delegate d;
        if (!eventTable.TryGetValue(eventType, out d))
            eventTable.Add(eventType, null);
        else if (d != null && d.GetType() != listenerBeingAdded.GetType())
            throw new ListenerException(string.Format("Attempting to add listener with inconsistent signature for event type {0}. Current listeners have type {1} and listener being added has type {2}", eventType, d.GetType().Name, listenerBeingAdded.GetType().Name));
    }

    public static bool OnListenerRemoving(string eventType, Delegate listenerBeingRemoved)
    {
        Delegate d;
        if (!eventTable.TryGetValue(eventType, out d) || d == null)
            return false;
        if (d.GetType() != listenerBeingRemoved.GetType())
            throw new ListenerException(string.Format("Attempting to remove listener with inconsistent signature for event type {0}. Current listeners have type {1} and listener being removed has type {2}", eventType, d.GetType().Name, listenerBeingRemoved.GetType().Name));
        return true;
    }

    public static void OnListenerRemoved(string eventType)
    {
        Delegate d;
        if (eventTable.TryGetValue(eventType, out d) && d == null)
            eventTable.Remove(eventType);
    }

    public static void OnBroadcasting(string eventType, MessengerMode mode)
    {
        if (mode == MessengerMode.REQUIRE_LISTENER && !eventTable.ContainsKey(eventType))
            throw new BroadcastException(string.Format("Broadcasting message {0} but no listener found.", eventType));
    }

    public static BroadcastException CreateBroadcastSignatureException(string eventType)
    {
        return new BroadcastException(string.Format("Broadcasting message {0} but listeners have a different signature than the broadcaster.", eventType));
    }
}

public static class Messenger
{
    private static Dictionary<string, Delegate> eventTable = MessengerInternal.eventTable;

    public static void AddListener(string eventType, Callback handler)
    {
        MessengerInternal.OnListenerAdding(eventType, handler);
        eventTable[eventType] = (Callback)eventTable[eventType] + handler;
    }

    public static void RemoveListener(string eventType, Callback handler)
    {
        if (MessengerInternal.OnListenerRemoving(eventType, handler))
        {
            eventTable[eventType] = (Callback)eventTable[eventType] - handler;
            MessengerInternal.OnListenerRemoved(eventType);
        }
    }

    public static void Broadcast(string eventType)
    {
        Broadcast(eventType, MessengerInternal.DEFAULT_MODE);
    }

    public static void Broadcast(string eventType, MessengerMode mode)
    {
        MessengerInternal.OnBroadcasting(eventType, mode);
        Delegate d;
        if (eventTable.TryGetValue(eventType, out d))
        {
            Callback callback = d as Callback;
            if (callback == null)
                throw MessengerInternal.CreateBroadcastSignatureException(eventType);
            callback();
        }
    }
}

public static class Messenger<T>
{
    private static Dictionary<string, Delegate> eventTable = MessengerInternal.eventTable;

    public static void AddListener(string eventType, Callback<T> handler)
    {
        MessengerInternal.OnListenerAdding(eventType, handler);
        eventTable[eventType] = (Callback<T>)eventTable[eventType] + handler;
    }

    public static void RemoveListener(string eventType, Callback<T> handler)
    {
        if (MessengerInternal.OnListenerRemoving(eventType, handler))
        {
            eventTable[eventType] = (Callback<T>)eventTable[eventType] - handler;
            MessengerInternal.OnListenerRemoved(eventType);
        }
    }

    public static void Broadcast(string eventType, T arg1)
    {
        Broadcast(eventType, arg1, MessengerInternal.DEFAULT_MODE);
    }

    public static void Broadcast(string eventType, T arg1, MessengerMode mode)
    {
        MessengerInternal.OnBroadcasting(eventType, mode);
        Delegate d;
        if (eventTable.TryGetValue(eventType, out d))
        {
            Callback<T> callback = d as Callback<T>;
            if (callback == null)
                throw MessengerInternal.CreateBroadcastSignatureException(eventType);
            callback(arg1);
        }
    }
}

public static class Messenger<T, U>
{
    private static Dictionary<string, Delegate> eventTable = MessengerInternal.eventTable;

    public static void AddListener(string eventType, Callback<T, U> handler)
    {
        MessengerInternal.OnListenerAdding(eventType, handler);
        eventTable[eventType] = (Callback<T, U>)eventTable[eventType] + handler;
    }

    public static void RemoveListener(string eventType, Callback<T, U> handler)
    {
        if (MessengerInternal.OnListenerRemoving(eventType, handler))
        {
            eventTable[eventType] = (Callback<T, U>)eventTable[eventType] - handler;
            MessengerInternal.OnListenerRemoved(eventType);
        }
    }

    public static void Broadcast(string eventType, T arg1, U arg2)
    {
        Broadcast(eventType, arg1, arg2, MessengerInternal.DEFAULT_MODE);
    }

    public static void Broadcast(string eventType, T arg1, U arg2, MessengerMode mode)
    {
        MessengerInternal.OnBroadcasting(eventType, mode);
        Delegate d;
        if (eventTable.TryGetValue(eventType, out d))
        {
            Callback<T, U> callback = d as Callback<T, U>;
            if (callback == null)
                throw MessengerInternal.CreateBroadcastSignatureException(eventType);
            callback(arg1, arg2);
        }
    }
}
