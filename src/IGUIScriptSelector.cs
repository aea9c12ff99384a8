/*
 * Declares a script picker contract; the method name passes by ref.
 */
using UnityEngine;

public interface IGUIScriptSelector
{
    MonoBehaviour DrawScriptSelection(MonoBehaviour script, ref string method);
}
