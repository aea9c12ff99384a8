/*
 * Switches for the adaptive quality: PrePreLoader turns it off on Windows 7 and turns on its debug
 * display from the command line (+adaptivequalitydebug).
 */
public static class DynamicQuality
{
    public static bool usingDynamicQuality = true;
    public static bool forceDebugDisplayFromCommandLine = false;
}
