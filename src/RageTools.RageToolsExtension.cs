/*
 * Destroys a Unity object at once in the editor and deferred at runtime, and does nothing for null
 * or already destroyed objects.
 */
using UnityEngine;

internal static class RageToolsExtension
{
    public static void SmartDestroy(this Object objectToDestroy)
    {
        if (!(objectToDestroy == null))
        {
            if (Application.isEditor)
            {
                Object.DestroyImmediate(objectToDestroy);
            }
            else
            {
                Object.Destroy(objectToDestroy);
            }
        }
    }
}
