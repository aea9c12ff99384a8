/*
 * Coloured flashes on the track: a flash where a block is collected (TrafficCollected) or missed
 * (TrafficMissed), in the block's colour, and a small one that Chainspans fires for each rail under the
 * player (at most every 0.05 s) at the playhead ring and the rail's lane. A skin's SetBlockFlashes sets
 * their look through the SetBeatFlash* messages: texture, material and the size scalers for collected
 * and missed blocks. Each flash is the next object of a pool under this object (copies of flashPrefab,
 * else quads); it is placed, tinted, and shrinks and fades out over FlashSeconds.
 */
using UnityEngine;

public class BeatFlashes : MonoBehaviour
{
	const int PoolSize = 16;
	const float FlashSeconds = 0.25f;
	const float SmallFlashScale = 0.5f;

	public GameObject flashPrefab;

	private GameObject[] pool;
	private Material[] materials;
	private float[] ages;
	private Vector3[] sizes;
	private Vector3 baseSize;
	private int next;
	private float sizeScaler = 1f;
	private float sizeScalerMissed = 1f;
	private Texture texture;

	void Awake()
	{
		pool = new GameObject[PoolSize];
		materials = new Material[PoolSize];
		ages = new float[PoolSize];
		sizes = new Vector3[PoolSize];
		for (int i = 0; i < PoolSize; i++)
		{
			GameObject go = flashPrefab != null ? (GameObject)Instantiate(flashPrefab) : GameObject.CreatePrimitive(PrimitiveType.Quad);
			go.transform.parent = transform;
			Renderer r = go.GetComponent<Renderer>();
			if (r != null && r.sharedMaterial == null)
				r.sharedMaterial = new Material(Shader.Find("Particles/Additive"));
			if (r != null)
				materials[i] = r.material;
			baseSize = go.transform.localScale;
			go.SetActive(false);
			pool[i] = go;
		}
	}

	void OnEnable()
	{
		Messenger<Texture>.AddListener("SetBeatFlashTexture", OnSetBeatFlashTexture);
		Messenger<Material>.AddListener("SetBeatFlashMaterial", OnSetBeatFlashMaterial);
		Messenger<float>.AddListener("SetBeatFlashSizeScaler", OnSetBeatFlashSizeScaler);
		Messenger<float>.AddListener("SetBeatFlashSizeScaler_missed", OnSetBeatFlashSizeScaler_missed);
		Messenger<int, int, Vector3>.AddListener("TrafficCollected", OnTrafficCollected);
		Messenger<int, int, Vector3>.AddListener("TrafficMissed", OnTrafficMissed);
	}

	void OnDisable()
	{
		Messenger<Texture>.RemoveListener("SetBeatFlashTexture", OnSetBeatFlashTexture);
		Messenger<Material>.RemoveListener("SetBeatFlashMaterial", OnSetBeatFlashMaterial);
		Messenger<float>.RemoveListener("SetBeatFlashSizeScaler", OnSetBeatFlashSizeScaler);
		Messenger<float>.RemoveListener("SetBeatFlashSizeScaler_missed", OnSetBeatFlashSizeScaler_missed);
		Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", OnTrafficCollected);
		Messenger<int, int, Vector3>.RemoveListener("TrafficMissed", OnTrafficMissed);
	}

	void OnSetBeatFlashTexture(Texture tex)
	{
		texture = tex;
		foreach (Material m in materials)
		{
			if (m != null)
				m.mainTexture = tex;
		}
	}

	void OnSetBeatFlashMaterial(Material mat)
	{
		for (int i = 0; i < PoolSize; i++)
		{
			Renderer r = pool[i].GetComponent<Renderer>();
			if (r == null)
				continue;
			r.sharedMaterial = mat;
			materials[i] = r.material;
			if (texture != null)
				materials[i].mainTexture = texture;
		}
	}

	void OnSetBeatFlashSizeScaler(float scaler)
	{
		sizeScaler = scaler;
	}

	void OnSetBeatFlashSizeScaler_missed(float scaler)
	{
		sizeScalerMissed = scaler;
	}

	void OnTrafficCollected(int type, int lane, Vector3 pos)
	{
		Fire(pos, Highway.Instance.GetInterpolatedNode(SongSync.Playhead).rot, GlobalColors.GetBlockColorFromColorID(type), sizeScaler);
	}

	void OnTrafficMissed(int type, int lane, Vector3 pos)
	{
		Fire(pos, Highway.Instance.GetInterpolatedNode(SongSync.Playhead).rot, GlobalColors.GetBlockColorFromColorID(type), sizeScalerMissed);
	}

	public void FireSmallFlash(float x, Color c)
	{
		TrackServer.Node ring = Highway.Instance.GetInterpolatedNode(SongSync.Playhead);
		Fire(ring.pos + ring.rot * new Vector3(x, 0f, 0f), ring.rot, c, SmallFlashScale);
	}

	void Fire(Vector3 pos, Quaternion rot, Color c, float scale)
	{
		int i = next;
		next = (next + 1) % PoolSize;
		GameObject go = pool[i];
		go.transform.position = pos;
		go.transform.rotation = rot;
		sizes[i] = baseSize * scale;
		go.transform.localScale = sizes[i];
		if (materials[i] != null)
			materials[i].color = c;
		ages[i] = 0f;
		go.SetActive(true);
	}

	void Update()
	{
		for (int i = 0; i < PoolSize; i++)
		{
			if (!pool[i].activeSelf)
				continue;
			ages[i] += Time.deltaTime;
			float left = 1f - ages[i] / FlashSeconds;
			if (left <= 0f)
			{
				pool[i].SetActive(false);
				continue;
			}
			pool[i].transform.localScale = sizes[i] * left;
			if (materials[i] != null)
			{
				Color c = materials[i].color;
				c.a = left;
				materials[i].color = c;
			}
		}
	}
}
