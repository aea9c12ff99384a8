/*
 * Base menu entry; subclasses override make to build a GameObject for a menu at a position.
 */
using System;

public class Item
{
    public float state;
    public void assert(bool ok)
    {
        if (!ok) throw new Exception("assertion error");
    }

    virtual public UnityEngine.GameObject make(Menu menu, UnityEngine.Vector3 pos)
    {
        // The default builds nothing.
        return null;
    }
};
