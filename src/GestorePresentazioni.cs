/*
 * Shows a column of IMGUI buttons that swap which prefab is on display at the world origin. Each
 * click destroys every object tagged Finish, copies one entry of ListaPrefInst, tags the copy
 * Finish so the next click finds it, and adds a Rotate component. The twenty Modello buttons use
 * entries 0 to 19 and keep Rotate's default speed. The five Anim buttons use entries 20 to 24 and
 * set that speed to 0. The shown model is tracked only through its tag.
 */
using UnityEngine;

public class GestorePresentazioni : MonoBehaviour {

	/// <summary>
	/// Set in the Inspector. The buttons read indexes 0 to 24, so the array needs at least 25
	/// filled entries for every button to work.
	/// </summary>
	public GameObject[] ListaPrefInst;
	/// <summary>
	/// Scratch array refilled by the tag search on every click; nothing in it is used between
	/// clicks.
	/// </summary>
	GameObject[] ListPrefab;

    void Start(){
    }

    void Update()
    {
    }

	/// <summary>
	/// IMGUI calls this once per GUI event, often several times a frame. GUI.Button returns true
	/// only for the event that completes a click, so each branch runs once per click even though
	/// every button is redrawn on each call.
	/// </summary>
	void OnGUI(){
		
		// The panel spans y 10 to 800, which encloses the last button, Anim 5, at y 770 to 790.
		GUI.Box(new Rect(10, 10, 100, 790), "Modelli");
		
		// Rows are placed by hand at x 20, 80 by 20 px each. Modello n sits at y = 40 + 30 × (n −
		// 1) up to n = 14, so Modello 3 is at 100.
		if (GUI.Button(new Rect(20, 40, 80, 20), "Modello 1")){
			// Collects every object carrying the Finish tag, not only copies made here, so any
			// other object in the scene with that tag is removed too.
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				// Destroy takes effect at the end of the frame, so old and new models briefly
				// coexist. The new copy is tagged after the search, so it is never in this list.
				Destroy(ListPrefab[i]);
			}
			// The ListaPrefInst index is the button's number minus one, so Modello 1 reads 0. The
			// copy is placed at the origin with no rotation.
			GameObject NewInst = Instantiate(ListaPrefInst[0], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			// Without this tag the next click could not find this copy, and models would pile up
			// at the origin.
			NewInst.gameObject.tag = "Finish";
			// Rotate keeps its default settings on the Modello buttons.
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 70, 80, 20), "Modello 2")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[1], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		// Only the prefab index and the row change from button to button; the steps are the same
		// as Modello 1.
		if (GUI.Button(new Rect(20, 100, 80, 20), "Modello 3")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[2], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 130, 80, 20), "Modello 4")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[3], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 160, 80, 20), "Modello 5")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[4], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 190, 80, 20), "Modello 6")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[5], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 220, 80, 20), "Modello 7")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[6], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 250, 80, 20), "Modello 8")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[7], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}

		if (GUI.Button(new Rect(20, 280, 80, 20), "Modello 9")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[8], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		// Modello 10 reads index 9 at y = 40 + 30 × 9 = 310.
		if (GUI.Button(new Rect(20, 310, 80, 20), "Modello 10")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[9], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 340, 80, 20), "Modello 11")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[10], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}

		if (GUI.Button(new Rect(20, 370, 80, 20), "Modello 12")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[11], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 400, 80, 20), "Modello 13")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[12], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 430, 80, 20), "Modello 14")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[13], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		// The gap here is 40 px (430 to 470), and then the 30 px steps resume. Modello n for n ≥
		// 15 sits at y = 470 + 30 × (n − 15), so Modello 20 lands at 620.
		if (GUI.Button(new Rect(20, 470, 80, 20), "Modello 15")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[14], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 500, 80, 20), "Modello 16")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[15], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 530, 80, 20), "Modello 17")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[16], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}

		if (GUI.Button(new Rect(20, 560, 80, 20), "Modello 18")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[17], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		if (GUI.Button(new Rect(20, 590, 80, 20), "Modello 19")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[18], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}
		
		// Last Modello button, index 19. The Anim rows continue 30 px below it, starting at 650.
		if (GUI.Button(new Rect(20, 620, 80, 20), "Modello 20")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[19], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
		}

		// Anim n reads index 19 + n at y = 650 + 30 × (n − 1), so Anim 1 uses 20 at 650 and Anim 5
		// uses 24 at 770.
		if (GUI.Button(new Rect(20, 650, 80, 20), "Anim 1")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[20], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
			// The speed is set in the same click that adds Rotate, before any Update of the new
			// component can run.
			NewInst.GetComponent<Rotate>().speed = 0;
		}
		
		if (GUI.Button(new Rect(20, 680, 80, 20), "Anim 2")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[21], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
			NewInst.GetComponent<Rotate>().speed = 0;
		}
		
		if (GUI.Button(new Rect(20, 710, 80, 20), "Anim 3")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[22], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
			NewInst.GetComponent<Rotate>().speed = 0;
		}

		if (GUI.Button(new Rect(20, 740, 80, 20), "Anim 4")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			GameObject NewInst = Instantiate(ListaPrefInst[23], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
			NewInst.GetComponent<Rotate>().speed = 0;
		}

		if (GUI.Button(new Rect(20, 770, 80, 20), "Anim 5")){
			ListPrefab = GameObject.FindGameObjectsWithTag("Finish");
			for (int i = 0; i < ListPrefab.Length; i++){
				Destroy(ListPrefab[i]);
			}
			// Index 24 is the highest one read, and it sets the minimum length of ListaPrefInst.
			GameObject NewInst = Instantiate(ListaPrefInst[24], new Vector3(0, 0, 0), Quaternion.identity) as GameObject;
			NewInst.gameObject.tag = "Finish";
			NewInst.AddComponent<Rotate>();
			NewInst.GetComponent<Rotate>().speed = 0;
		}
	}


}
