/*
 * The launch half of LuaMods: at "BeforeBuildHighway" (sent by Game.LaunchGame before the track is
 * built) a fresh sandboxed Lua is made and the selected mode's script runs in it, so its callbacks are
 * in place for the track, traffic and skin events that follow. A script that fails to run reports
 * "LuaModError" (DoCode) and the ride goes on with the default rules. LateUpdate drives the script's
 * LateUpdate through LateLateUpdate.
 */
public partial class LuaMods
{
	private void BeforeBuildHighway()
	{
		InitLua();
		if (ModeSelect.selectedModeScript.dir != null && ModeSelect.liveCode != null)
		{
			DoCode(ModeSelect.liveCode, ModeSelect.GetSelectedModFullFilePath());
		}
	}

	private void LateUpdate()
	{
		LateLateUpdate();
	}
}
