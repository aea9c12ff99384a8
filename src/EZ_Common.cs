/*
 * Declares shared GUI types: Callback delegates for zero to three arguments, and handler
 * signatures for input, value changes, keyboard commits and drag-drop. It also declares listener
 * and visibility modes, and contracts for linked-list items and plugin loading.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public delegate void Callback();
public delegate void Callback<T>(T arg1);
public delegate void Callback<T, U>(T arg1, U arg2);
public delegate void Callback<T, U, V>(T arg1, U arg2, V arg3);

public enum MessengerMode
{
    DONT_REQUIRE_LISTENER,
    REQUIRE_LISTENER,
}

public enum Visibility
{
    Dynamic,
    Static,
    Always,
    NotControlled,
    None,
}

/// <summary>
/// POINTER_INFO passes by ref, so a handler's changes to it are seen by the caller afterwards.
/// </summary>
public delegate void EZInputDelegate(ref POINTER_INFO ptr);
public delegate void EZValueChangedDelegate(IUIObject obj);
public delegate void EZKeyboardCommitDelegate(IKeyFocusable control);
public delegate void EZDragDropDelegate(EZDragDropParams parms);

public enum EZDragDropEvent
{
    Begin,
    Update,
    DragEnter,
    DragExit,
    Cancelled,
    CancelDone,
    Dropped,
}

public struct KEYBOARD_INFO
{
	public int insert;
}

public interface IEZLinkedListItem<T>
{
	T prev { get; set; }
	T next { get; set; }
}

public interface IPluginLoader
{
	void LoadPlugins();
	void BeforeSceneLoad();
	void AfterSceneLoad();
	object GetPlugin(string name);
	object TryGetPlugin(string name);
	IList GetPluginsList();
}
