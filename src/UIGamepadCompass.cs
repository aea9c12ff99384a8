using System.Collections.Generic;
using UnityEngine;



public class UIGamepadCompass : MonoBehaviour
{
	public UIGamepadCompass nextUp;
	public UIGamepadCompass nextLeft;
	public UIGamepadCompass nextRight;
	public UIGamepadCompass nextDown;
	
	public bool startHovered;
	public string[] hotkeys;
	public bool modal;
	public bool hotkeysOnly;
	private bool hotkeysHaveBeenInitialized;
	
	public UIGamepadCompass parentCompass;
	public string identKey;
	public UIGamepadCompass favoriteChild;
	public MirrorChanges mirrorChanges;
	public Dictionary<int, UIGamepadCompass> children;
	
	public bool selectIfGamepadCursorLost;//Cursor is often hidden when you think it's showing, so if a gamepad control gets lost, this object is selected.
	
	public enum ChildrenOrientation{VERTICAL, HORIZONTAL};
	public enum MirrorChanges{all, none, horizontal, vertical, left, right, up, down}
	
	public struct HoverChangeMessageWithKey
	{
		public string key;
		public bool isHovered;
		
		public HoverChangeMessageWithKey(string k, bool ih)
		{
			key = k;
			isHovered = ih;
		}
	}
	
	private bool _isHovered = false;
	public bool isHovered
	{
		get{return _isHovered;}
		set
		{
			_isHovered = value;
			
			
			if(_isHovered && parentCompass!=null)
				parentCompass.SetFavoriteChild(this);
			if(!string.IsNullOrEmpty(identKey))
				BroadcastMessage("OnHoverChanged", new HoverChangeMessageWithKey(identKey, _isHovered), SendMessageOptions.DontRequireReceiver);
			else
				BroadcastMessage("OnHoverChanged", _isHovered, SendMessageOptions.DontRequireReceiver);
		}
	}

    /// <summary>
    /// Whether we've registered the hotkeys with UIGamepadManager yet.
    /// </summary>
    private bool hasRegisteredHotkeys;

    UIScrollList myScrollList;

	public void SetFavoriteChild(UIGamepadCompass fav)
	{
		favoriteChild = fav;
		if(parentCompass != null)
			parentCompass.SetFavoriteChild(this);
	}
	
	public void OnHoverChange(bool hasFocus)
	{
		BroadcastMessage("OnHoverChanged", hasFocus,  SendMessageOptions.DontRequireReceiver);
	}
	
	public void ClearChildren()
	{
		if(children!=null)
		children.Clear();
	}
	
	public void AddChild(UIGamepadCompass compass, int index = -1)
	{
		if(children == null)
			children = new Dictionary<int, UIGamepadCompass>();
		if(index<0)
			index = children.Count;
		children.Add(index, compass);
	}
	
	public UIGamepadCompass PassFocusIfWanted(UIGamepadCompass sendingObject, UIGamepadManager.GAMEPAD_DIRECTION sendingDirection)
	{
		if(!enabled || !gameObject.activeInHierarchy)
			return null;
		
		MirrorSender(sendingObject, sendingDirection);

		if(favoriteChild!=null && favoriteChild.enabled && favoriteChild.gameObject.activeInHierarchy)
		{
			return favoriteChild.PassFocusIfWanted(sendingObject, sendingDirection);
		}
		if(children!=null && children.Count > 0)
		{
			for(int i = 0; i < children.Count; i++)
			{
				if(children[i]!=null && children[i].enabled && children[i].gameObject.activeInHierarchy)
				{
					return (children[i].gameObject.GetComponent<UIGamepadCompass>()).PassFocusIfWanted(sendingObject, sendingDirection);
				}
			}
		}
		return this;
	}
	
	public virtual void MirrorSender(UIGamepadCompass sendingObject, UIGamepadManager.GAMEPAD_DIRECTION sendingDirection)
	{
		if(sendingObject == null && sendingDirection == UIGamepadManager.GAMEPAD_DIRECTION.NONE)
			return;
		
		bool doMirror = false;
		
		switch(mirrorChanges)
		{
			case MirrorChanges.all:
				doMirror = true;
				break;
			case MirrorChanges.horizontal:
				if(sendingDirection == UIGamepadManager.GAMEPAD_DIRECTION.LEFT || sendingDirection == UIGamepadManager.GAMEPAD_DIRECTION.RIGHT)
					doMirror = true;
				break;
			case MirrorChanges.vertical:
				if(sendingDirection == UIGamepadManager.GAMEPAD_DIRECTION.UP || sendingDirection == UIGamepadManager.GAMEPAD_DIRECTION.DOWN)
					doMirror = true;
				break;
			case MirrorChanges.up:
				if(sendingDirection == UIGamepadManager.GAMEPAD_DIRECTION.UP)
					doMirror = true;
				break;
			case MirrorChanges.down:
				if(sendingDirection == UIGamepadManager.GAMEPAD_DIRECTION.DOWN)
					doMirror = true;
				break;
			case MirrorChanges.left:
				if(sendingDirection == UIGamepadManager.GAMEPAD_DIRECTION.LEFT)
					doMirror = true;
				break;
			case MirrorChanges.right:
				if(sendingDirection == UIGamepadManager.GAMEPAD_DIRECTION.RIGHT)
					doMirror = true;
				break;
			default:
				doMirror = false;
				break;
		}
		
		if(doMirror && sendingObject !=this)
		{
			if(UIGamepadManager.instance.mirrorCompasses)
			{
				switch (sendingDirection)
				{
				case UIGamepadManager.GAMEPAD_DIRECTION.DOWN:
					nextUp = sendingObject;
					break;
				case UIGamepadManager.GAMEPAD_DIRECTION.UP:
					nextDown = sendingObject;
					break;
				case UIGamepadManager.GAMEPAD_DIRECTION.LEFT:
					nextRight = sendingObject;
					break;
				case UIGamepadManager.GAMEPAD_DIRECTION.RIGHT:
					nextLeft = sendingObject;
					break;
				}
				
			}
		}
		if(parentCompass !=null)
		{
			parentCompass.MirrorSender(sendingObject, sendingDirection);
		}
	}

    /// <summary>
    /// If this compass' parent is a scroll list, make the scroll list scroll to this compass.
    /// </summary>
    public void ScrollListToMeIfApplicable()
    {
        if (parentCompass == null)
            return;

        // Get a scroll list script in our parent.
        UIScrollList myParentsScrollList = parentCompass.gameObject.GetComponent<UIScrollList>();
        // If we don't have a parent scroll list, recursively do this same thing on our parent.
        if (myParentsScrollList == null)
        {
            parentCompass.ScrollListToMeIfApplicable();
        }
        // Otherwise let the scroll list handle it.
        else
        {
            // Loop through the components of my object.
            Component[] myComponents = gameObject.GetComponents(typeof(Component));
            for (int i = 0; i < myComponents.Length; i++)
            {
                // Any components that are IUIListObjects should use this same notification. 
                if (myComponents[i] is IUIListObject)
                {
                    float squaredCubic = 0.5f;   
                    myParentsScrollList.ScrollToItem((IUIListObject)myComponents[i], squaredCubic, EZAnimation.EASING_TYPE.QuarticOut);
                }
            }

        }
    }

    /// <summary>
    /// Gets the next compass in the direction passed in. If it won't pass focus to the next compass, it asks its parent for the next compass.
    /// </summary>
    /// <param name="dir">Dir.</param>
    public UIGamepadCompass GetNext(UIGamepadManager.GAMEPAD_DIRECTION dir)
	{
		UIGamepadCompass go = null;
		
		if(go == null)
		{
			switch(dir)
			{
			case UIGamepadManager.GAMEPAD_DIRECTION.UP:
				go = nextUp;
				break;
			case UIGamepadManager.GAMEPAD_DIRECTION.DOWN:
				go = nextDown;
				break;
			case UIGamepadManager.GAMEPAD_DIRECTION.LEFT:
				go = nextLeft;
				break;
			case UIGamepadManager.GAMEPAD_DIRECTION.RIGHT:
				go = nextRight;
				break;
			}
		}
		if(parentCompass != null && (go == null || !go.gameObject.activeInHierarchy || !go.enabled))
			return parentCompass.GetNext(dir);
		else if(go!=null)
		{
			go = go.PassFocusIfWanted(this, dir);
		}
		
		if(go !=null)
			go.MirrorSender(this, dir);
		return go;
	}

    /// <summary>
    /// Does the registering of hotkeys. Invoked continuously until we successfully register the hotkeys.
    /// </summary>
    void InvokedRepeating_TryRegisterHotkeys()
    {
        if (hotkeys.Length > 0)
        {
            RegisterHotkeys();
            if (hotkeysHaveBeenInitialized)
                CancelInvoke();
        }
        else
        {
            CancelInvoke();
        }
    }

    /// <summary>
    /// Calls UIGamepadManager to register hotkeys strings as activating this object's script.
    /// </summary>
    void RegisterHotkeys()
	{
		if(UIGamepadManager.instance != null)
		{
            hotkeysHaveBeenInitialized = true;

            //Deregister first so there are not duplicates
            DeRegisterHotkeys();
			
			if(hotkeys!=null && hotkeys.Length > 0)
			{
				UIGamepadManager.instance.RegisterHotkeys(hotkeys, gameObject.GetComponent<AutoSpriteControlBase>());
                hasRegisteredHotkeys = true;
            }
            
        }
    }

    /// <summary>
    /// Calls UIGamepadManager to deregister hotkeys strings as activating this object's script.
    /// </summary>
    void DeRegisterHotkeys()
	{
		if (hasRegisteredHotkeys && UIGamepadManager.instance != null)
		{
            AutoSpriteControlBase autoSpriteRef = gameObject.GetComponent<AutoSpriteControlBase>();
            if (autoSpriteRef != null)
            {
                UIGamepadManager.instance.DeRegisterHotkeys(autoSpriteRef);
            }
            else
                Debug.LogError("tried to deregister non-existent hotkeys");

            hasRegisteredHotkeys = false;
        }
	}
	
	
	
	void OnEnable()
	{
        // Whenever we switch scenes, we do OnLevelFinishedLoading.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnLevelFinishedLoading;

        // Register our hotkeys, if they haven't registered yet. Fresh scenes tend to lack hotkeys.
        RegisterHotkeys();
		
		// Register the touch event.
		if(myScrollList != null)
		{
			Messenger<Vector2>.AddListener("VRTouchCoordinates", OnVRTouchReceived);
		}
	}

    void OnDisable()
	{
        // We're going down. Stop listening to events.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnLevelFinishedLoading;

        Messenger<Vector2>.RemoveListener("VRTouchCoordinates", OnVRTouchReceived);
    }

    void OnLevelFinishedLoading(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        hotkeysHaveBeenInitialized = false;
        MakeSureHotkeysGetRegistered();
    }

    /// <summary>
    /// Make sure that the hotkeys get registered, retrying repeatedly until they are.
    /// </summary>
    void MakeSureHotkeysGetRegistered()
    {
        if (hotkeys != null && hotkeys.Length > 0)
        {
            if (!hotkeysHaveBeenInitialized)
                RegisterHotkeys();
            // Program-driven menu scenes load hotkeys later, so we need to repeat.
            if (!hotkeysHaveBeenInitialized)
            {
                CancelInvoke("InvokedRepeating_TryRegisterHotkeys");
                InvokeRepeating("InvokedRepeating_TryRegisterHotkeys", 0.02f, 0.02f);
            }
        }
    }

    void OnVRTouchReceived(Vector2 touchCoords)
	{
		if(myScrollList != null)
		{
    		float newPos = myScrollList.ScrollPosition - (touchCoords.y * Time.deltaTime * 0.5f);
			newPos = Mathf.Clamp01(newPos);
			myScrollList.ScrollPosition = newPos;
    	}
	}

    void Start()
    {
		myScrollList = gameObject.GetComponent<UIScrollList>();

        // Register the touch event.
		if(myScrollList != null)
		{
			Messenger<Vector2>.AddListener("VRTouchCoordinates", OnVRTouchReceived);
		}


        // Register right away, unless we're being created because the scene's loading.
        MakeSureHotkeysGetRegistered();

        if (startHovered)
        {
            // We don't know if we're being hovered by VR yet. Let the game object know and it can check if it needs to set the HUD UI selection or not.
            Game.Instance.startingHover = gameObject;
        }
    }
}
