/*
 * Extension methods that expose a LuaTable's SPairs and IPairs sequences under the names
 * StringKeys and IntKeys.
 */
using System.Collections.Generic;
using LuaInterface;

public static class LuaX2 {
    public static IEnumerable<KeyValuePair<string, object>> StringKeys(this LuaInterface.LuaTable table) {
        return table.SPairs;
    }
    public static IEnumerable<object> IntKeys(this LuaInterface.LuaTable table) {
        return table.IPairs;

    }
}
