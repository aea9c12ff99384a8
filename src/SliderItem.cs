/*
 * Describes a menu slider entry: the constructor only stores the label, callback, start value and
 * step count, and make later loads the slider prefab, places it under the menu's transform, routes
 * value changes to the callback and sets the slider's default value.
 */
using UnityEngine;

public class SliderItem : Item
{
    public new delegate void Callback(float state);
    public string name;
    int steps;
    Callback callback;
    public float startState;
    // Our slider will be attached to a Menu.
    Menu menu;
    public float valueScaler = 1.0f;

    /// <summary>
    /// Shared by all instances; loaded on the first make call and reused afterwards.
    /// </summary>
    static Object prefab;
    static Object labelPrefab;

    public SliderItem(string _name, Callback _callback, float _startState, float sliderValueScaler = 1.0f, int numSteps = 0)
    {
        name = _name;
        callback = _callback;
        startState = _startState;
        valueScaler = sliderValueScaler;
        steps = numSteps;
    }

    void onChange(IUIObject x)
    {
        callback(((UISlider)x).Value);
    }
    
    public override GameObject make(Menu _menu, Vector3 pos)
    {
        
        menu = _menu;
        if (prefab == null)
        { prefab = Resources.Load("MenuSlider"); }

        GameObject thing = menu.instantubate(prefab);
        thing.transform.parent = menu.transform;

        thing.transform.localPosition = pos + new Vector3(58, 0, 0);

        // Set layer
        thing.layer = menu.gameObject.layer;
        
        UISlider slider = thing.GetComponent<UISlider>();
        slider.steps = steps;
        slider.AddValueChangedDelegate(onChange);
        thing.AddComponent<MenuSlideCatcher>();
        thing.BroadcastMessage("SetText", name);
        // This works because the catcher component was added two lines earlier on the same object.
        thing.GetComponent<MenuSlideCatcher>().slider = slider;
        slider.defaultValue = startState;

        return thing;
    }
}
