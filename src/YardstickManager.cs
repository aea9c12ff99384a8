using UnityEngine;

public class YardstickManager : MonoBehaviour {
	public int num=40;
	public int ringSpacing=20;
	public float updateCheckInterval_Seconds=4.4f;
	public Object prefab;
	public Vector3[] offsets;
	public bool colorByTrackPosition;
	public bool alignTopWithAurora;
	public bool usePreVerifiedPositionsOnly=true;
	
	private float auroraHeight=33;
	
	private TrackServer.Node[] rings;
	private int updateThresholdRing;
	private Transform[] transforms;
	private MeshFilter[] meshFilters;
	private int[] objectRings;
	private int currRing;
	private bool pastEnd;
	private Transform transform;
	
	private float yardstickHeight;
	
	private Mesh motherMesh;
	private Color[] colors;

	void Awake() {
		transform=gameObject.transform;
		
		if(offsets==null || offsets.Length==0) {
			offsets=new Vector3[1];
			offsets[0]=new Vector3(0,0,0);
		}
	}

	void OnEnable() {
		Messenger.AddListener("GameplayStart", new Callback(OnGameplayStart));
		Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt_LateOne", new Callback<TrackServer.Node[]>(OnHighwayBuilt_LateOne));
	}

	void OnDisable() {
		Messenger.RemoveListener("GameplayStart", new Callback(OnGameplayStart));
		Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt_LateOne", new Callback<TrackServer.Node[]>(OnHighwayBuilt_LateOne));
		CancelInvoke();
	}

	void OnGameplayStart() {
		transforms=new Transform[num];
		objectRings=new int[num];
		meshFilters=new MeshFilter[num];
		
		currRing=0;
		
		if(colorByTrackPosition) {
			//Copy the vertices, normals and triangles from the prefab...
			GameObject motherGO=(GameObject)Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
			MeshFilter mother=motherGO.GetComponent<MeshFilter>();
			
			motherMesh=new Mesh();
			motherMesh.vertices=mother.mesh.vertices;
			
			Vector2[] uvs=new Vector2[mother.mesh.vertices.Length];
			for(int a=0; a<uvs.Length; a++) {
				uvs[a]=mother.mesh.uv[a];
				if(mother.mesh.vertices[a].y>0) {
					uvs[a].y=1;
				}
				else {
					uvs[a].y=0;
				}
			}
			motherMesh.uv=uvs;
			
			colors=new Color[motherMesh.vertices.Length];
			Random.seed=(int)Time.realtimeSinceStartup;
			for(int a=0; a<colors.Length; a++) {
				colors[a]=new Color(Random.Range(0.0f, 1.0f), Random.Range(0.0f, 1.0f), Random.Range(0.0f, 1.0f));
			}
			motherMesh.colors=colors;
			
			motherMesh.normals=mother.mesh.normals;
			motherMesh.triangles=mother.mesh.triangles;
			
			yardstickHeight=motherGO.transform.localScale.y;
			
			for(int a=0; a<num; a++) {
				GameObject go=new GameObject();
				go.transform.parent=transform;
				go.transform.localScale=motherGO.transform.localScale;
				go.transform.localRotation=motherGO.transform.localRotation;
				go.transform.localPosition=motherGO.transform.localPosition;
				
				//Add the base renderer...
				MeshRenderer rend=(MeshRenderer)go.AddComponent<MeshRenderer>();
				rend.material=motherGO.GetComponent<Renderer>().material;
				rend.castShadows=false;
				rend.receiveShadows=false;

				mother=(MeshFilter)go.AddComponent<MeshFilter>();
				mother.mesh.Clear();
				mother.mesh.vertices=motherMesh.vertices;
				mother.mesh.uv=motherMesh.uv;
				mother.mesh.normals=motherMesh.normals;
				mother.mesh.colors=motherMesh.colors;
				mother.mesh.triangles=motherMesh.triangles;
				mother.mesh.RecalculateBounds();
				
				transforms[a]=go.transform;
				meshFilters[a]=mother;
				objectRings[a]=-100;
			}
			Destroy(motherGO);
		}
		else {
			for(int a=0; a<num; a++) {
				GameObject go=(GameObject)Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
				transforms[a]=go.transform;
				transforms[a].parent=transform;
				meshFilters[a]=go.GetComponent<MeshFilter>();
				objectRings[a]=-100;
			}
		}
		
		updateThresholdRing=-1;
		CancelInvoke();
		InvokeRepeating("TimedUpdate", 0, updateCheckInterval_Seconds);
	}

	void OnHighwayBuilt_LateOne(TrackServer.Node[] rings) {
		this.rings=rings;
	}

	void TimedUpdate() {
		if(SongSync.Playhead.iCurrentRing >= updateThresholdRing) {
			RepositionAll();
		}
	}
	
	void RepositionAll() {
		int currPlayheadRing=SongSync.Playhead.iCurrentRing;
		
		if(pastEnd) {
			return;
		}
		
		if(currRing >= rings.Length) {
			return;
		}
		
		#if UNITY_EDITOR
		if(usePreVerifiedPositionsOnly) {
			print("using usePreVerifiedPositionsOnly with a distance of 2540mm means it's useless to use this script");
		}
		#endif
		
		for(int a=0; a<num; a++) {
			if(objectRings[a] < currPlayheadRing-10) { //...10 being an extra buffer...
				transforms[a].rotation=Quaternion.AngleAxis(rings[currRing].rotVector.x, Vector3.up);
				
				int offsetsIndex=0;
				
				offsetsIndex=currRing%offsets.Length;
				
				Vector3 off=transforms[a].rotation*offsets[offsetsIndex];
				transforms[a].position=rings[currRing].pos+off;
				
				if(alignTopWithAurora) {
					Vector3 pointOnTrack=rings[currRing].pos+(rings[currRing].rot*(new Vector3(offsets[offsetsIndex].x, auroraHeight, offsets[offsetsIndex].z)));
					Vector3 oldAfterOffsetProper=transforms[a].position;
					oldAfterOffsetProper.y=pointOnTrack.y-(yardstickHeight/2);
					oldAfterOffsetProper.x=pointOnTrack.x;
					oldAfterOffsetProper.z=pointOnTrack.z;
					transforms[a].position=oldAfterOffsetProper;
				}
				
				objectRings[a]=currRing;
				
				if(colorByTrackPosition) {
					for(int b=0; b<colors.Length; b++) {
						colors[b]=rings[currRing].color;
					}
					meshFilters[a].mesh.colors=colors;
				}
				
				currRing+=ringSpacing;
				if(currRing>=rings.Length) {
					pastEnd=true;
					break;
				}
			}
		}
	}
}
