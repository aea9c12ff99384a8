/*
 * Holds a lazily created process-wide UIGlobals that forwards back navigation and list-item clicks
 * to whichever SongSelector last registered. The forwarding methods call that selector directly,
 * so one must be registered before they are used.
 */
using UnityEngine;
using System;

public class UIGlobals 
{
	// Singleton Instance
	private static UIGlobals instance = null;
	
	// Allow Read-only Access to the Global Values
	public static UIGlobals Instance
	{
		get 
		{
			if( null == instance )
			{
				// The constructor stores itself in instance, so the result of new is not kept
				// here.
				new UIGlobals();
				
			}
			return instance;
		}
	}
	
	// Private SongSelector
	private SongSelector theSongSelector;

	// Constructor
	public UIGlobals()
	{
		// A second construction logs an error and leaves the first instance in place.
		if( null != instance )
		{
			Logger.LogError("UIGlobals.cs DOH: tried to create a second singleton");
			return;
		}
		
		Reset();

		instance = this;
	}

	void Reset()
	{
	}

	public void DeRegisterSongSelector() {
		theSongSelector = null;
	}
	
	public void RegisterSongSelector(SongSelector asongselector) {
		theSongSelector = asongselector;
	}
	

	public void BackOnSongSelector() {		
		theSongSelector.OnBackSelected(true,true);
	}

	public void BackOnSongSelectorToTab(int tabNum) {		
		theSongSelector.BackToHistoryTab(tabNum);
	}
	
	public void UpdateScrollList() {
			
	}

	/// <summary>
	/// Only UIListButton clicks are forwarded, passing the button's Index.
	/// </summary>
	public void ListItemClickedDelegate(IUIObject obj) {
		if (obj is UIListButton) {
			theSongSelector.OnListItemSelected(((UIListButton)obj).Index);
		}
	}
}
