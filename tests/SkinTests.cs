// Lua skins: at launch the selected skin's script builds the scenery through SceneManager, its Update runs each frame,
// and "EndCleanup" destroys the lights and the meshes and materials it built; meshes loaded from files stay in the Loader's
// cache for the next ride, and the objects go with the scene when the game goes back to the hub.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class SkinTests : LuaRide
{
	[Fact]
	public void SkinBuildsObjectRailAndLightUpdatesAndEndCleanupDestroysThem()
	{
		const string skin = @"
CreateObject{ globalName = 'box', gameobject = { mesh = 'tri.obj', transform = { pos = {0, 5, 10} } } }
CreateRail{ globalName = 'rail1', positionOffset = {3, 0}, crossSectionShape = { {0, 0}, {1, 0} }, material = BuildMaterial{ shader = 'VertexColorUnlit' }, skyScreen_TrackOffset = {0, 0, 0} }
CreateRail{ globalName = 'rail2', positionOffset = {-3, 0}, crossSectionShape = { {0, 0}, {1, 0} }, material = BuildMaterial{ shader = 'VertexColorUnlit' }, skyScreen_TrackOffset = {0, 0, 0} }
lightIndex = CreateLight{ globalName = 'sun', type = 'directional', intensity = 0.8, color = {r = 1, g = 0.5, b = 0} }
frames = 0
function Update(dt, trackLocation) frames = frames + 1 end";
		Launch("mono", "", "test", skin, dir => File.WriteAllText(Path.Combine(dir, "skins", "test", "tri.obj"), "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n"));
		Assert.True(errors.Count == 0, string.Join("\n", errors));
		MeshFilter box = GameObject.Find("box").GetComponentInChildren<MeshFilter>();
		Assert.Equal(3, box.sharedMesh.vertexCount);
		Assert.Equal(new Vector3(0, 5, 10), box.transform.position);
		GameObject rail = GameObject.Find("rail1");
		Material railMaterial = rail.GetComponent<MeshRenderer>().sharedMaterial;
		Assert.NotNull(rail.GetComponent<Rail_Scripted>());
		Assert.True(railMaterial);
		Light sun = GameObject.Find("sun").GetComponentsInChildren<Light>().Single();
		Assert.Equal(LightType.Directional, sun.type);
		Assert.Equal(0.8f, sun.intensity, 3);
		Assert.Equal(0.0, (double)LuaController.lua["lightIndex"]);
		for (int i = 0; i < 10; i++) EngineLoop.Frame();
		Assert.InRange((double)LuaController.lua["frames"], 10, 12);
		// the two sky screens, as the camera's pre-render pass sets them each frame: one intensity time for both
		Material rail2Material = GameObject.Find("rail2").GetComponent<MeshRenderer>().sharedMaterial;
		MusicStats.intensity = 0.5f;
		for (int i = 0; i < 3; i++) { EngineLoop.Frame(); SceneManager.instance.skyscreenSetter.UpdateShadersIfNeeded(); }
		MusicStats.intensity = 0f;
		Assert.True(railMaterial.GetFloat("iIntensityTime") > 0);
		Assert.Equal(railMaterial.GetFloat("iIntensityTime"), rail2Material.GetFloat("iIntensityTime"));

		EndSong();
		Assert.False(sun);
		Assert.False(railMaterial);
		Assert.True(box.sharedMesh);
	}

	// A script that throws at load: the objects built before the throw stay, its Update runs until it throws in turn,
	// each error is reported as LuaSkinError, and the ride goes on.
	[Fact]
	public void ThrowingSkinReportsLuaSkinErrorAndTheRideGoesOn()
	{
		const string skin = @"
frames = 0
function Update() frames = frames + 1 if frames == 3 then error('update broke') end end
CreateObject{ globalName = 'early', gameobject = {} }
error('skin broke')";
		Launch("mono", "", "broken", skin);
		Assert.Contains(errors, e => e.StartsWith("LuaSkinError: ") && e.Contains("skin broke"));
		Assert.NotNull(GameObject.Find("early"));
		for (int i = 0; i < 10; i++) EngineLoop.Frame();
		Assert.Equal(3.0, (double)LuaController.lua["frames"]);
		Assert.Single(errors, e => e.StartsWith("LuaSkinError: ") && e.Contains("update broke"));
		Assert.DoesNotContain(errors, e => e.StartsWith("LuaModError"));
		Assert.True(Game.Instance.gameIsRunning);
	}

	// A skin whose script file is gone: the error is logged and the ride starts with no skin code.
	[Fact]
	public void MissingSkinScriptStillStartsTheRide()
	{
		Launch("mono", "", "gone", "", dir => File.Delete(Path.Combine(dir, "skins", "gone", "gone.lua")));
		Assert.True(Game.Instance.gameIsRunning);
	}
}
