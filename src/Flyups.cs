/*
 * Animates score flyups, which are colored sprites that start at a puzzle cell or a world point
 * and ease toward a fixed camera-space end point. Along the way they resize from spriteSize to
 * spriteEndSize, and each announces its points as ScoreChanged when it finishes. Flyups live in a
 * ring buffer overwritten round-robin, and a slot is active while its age is below 1. Launch only
 * queues cell flyups. The CameraTransformUpdated message turns the queue into flyups and draws
 * every active one, so positions use the latest camera. While a score multiplier is active,
 * world-position launches also spawn jittered duplicates.
 */
using UnityEngine;

public class Flyups : MonoBehaviour {
	public Puzzle puzzle;

	public SpriteCache spriteCache;
	public PuzzleRenderer puzzleRenderer;
	public Transform cameraTransform;

	public float screenScalerX = 7.0f;
	public float screenScalerY = 4.0f;

	public int maxDuplicateFlyupsToLaunch = 3;

	public float dupeMaxOffset = 0.2f;

	public Vector3 spriteSize;
	public Vector3 spriteEndSize;

	public float holdStillTime = 0.3f;

	public Camera mainCam;
	public Vector3 screenPosEnd;
	public Material flyupWithNumber;
	
	public Vector3 cameraSpacePosEnd;

	struct Flyup {
		public float age;
		public float ageingScaler;
		public Color color;
		public float points;
		public int row;
		public int col;
		public int playerNum;
		public Vector3 screenPos;
		public Vector3 camSpacePos;
		public bool calculatePuzzleBaseLocationEveryFrame;
	};
	/// <summary>
	/// Ring buffer; currentFly is the next slot to overwrite and wraps to 0, replacing the oldest
	/// entry even if it is still active.
	/// </summary>
	private Flyup[] flys;
	private int currentFly;
	private int numDuplicateFlyupsToLaunch;

	private bool isElite;

	struct LaunchParams {
		public int row;
		public int col;
		public int colorID;
		public float points;
		public LaunchParams(int r, int c, int colo, float poin, float starta) {
			row = r;
			col = c;
			colorID = colo;
			points = poin;
		}
	}
	/// <summary>
	/// Fixed 300-entry queue; Launch drops requests beyond it until the next camera update empties
	/// it.
	/// </summary>
	private LaunchParams[] flyupsToLaunch;
	private int numQueuedFlyups;

	void Awake () {
		enabled = false;
		Messenger.AddListener("GameplayStart", OnGameplayStart);
		Messenger.AddListener("GameplayEnd", OnGameplayEnd);
		Messenger<float>.AddListener("ScoreMultiplierAttained", OnScoreMultiplierAttained);
		Messenger.AddListener("ClearScoreMultiplier", OnClearScoreMultiplier);
		Messenger.AddListener("CameraTransformUpdated", OnCameraTransformUpdated);

		flyupsToLaunch = new LaunchParams[300];	//overkill
	}

	void OnDestroy() {
		Messenger.RemoveListener("GameplayStart", OnGameplayStart);
		Messenger.RemoveListener("GameplayEnd", OnGameplayEnd);
		Messenger<float>.RemoveListener("ScoreMultiplierAttained", OnScoreMultiplierAttained);
		Messenger.RemoveListener("ClearScoreMultiplier", OnClearScoreMultiplier);
		Messenger.RemoveListener("CameraTransformUpdated", OnCameraTransformUpdated);
	}

	void OnClearScoreMultiplier() {
		numDuplicateFlyupsToLaunch = 0;
	}

	void OnScoreMultiplierAttained(float multiplier) {
		// E.g. multiplier 3 gives 2 duplicates, and with the default cap 3, multiplier 5 gives 3;
		// below 2 the count is zero or negative, so no duplicates launch.
		numDuplicateFlyupsToLaunch = Mathf.Min(maxDuplicateFlyupsToLaunch, (int)multiplier-1);
	}

	private void OnGameplayStart() {

		if (Game.Instance.GetLeague() == Game.Leagues.Casual) {
			this.GetComponent<Renderer>().material = flyupWithNumber;
		}

		enabled = true;
		// E.g. a 6x10 puzzle with up to 3 duplicates gives 60 * 4 * 2 = 480 slots.
		int maxNumFlyups = puzzle.width * puzzle.height;
		maxNumFlyups *= (maxDuplicateFlyupsToLaunch + 1);
		maxNumFlyups *= 2; //generation cycle speed = Time.deltaTime * 0.8f.  In order to have a safe max, we have to account for all flyups, all duplicates, all possible mistakes, 2 times!!
		spriteCache.Init(maxNumFlyups);

		flys = new Flyup[maxNumFlyups];
		for (int i = 0; i < maxNumFlyups; i++) {
			// Age 1 marks the slot inactive, so nothing is drawn until a launch resets it.
			flys[i].age = 1.0f;
			flys[i].ageingScaler = 1.0f;
			flys[i].screenPos = new Vector3(0.0f, 0.0f, 0.0f);
		}
		currentFly = 0;

		isElite = Game.Instance.GetLeague() == Game.Leagues.Elite;
	}

	private void OnGameplayEnd() {
		enabled = false;
	}

	/// <summary>
	/// Copies the original, age and color included, and jitters both its screen and camera-space
	/// positions by up to dupeMaxOffset.
	/// </summary>
	private void LaunchDupe(Flyup originalFlyup) {
		flys[currentFly] = originalFlyup;
		flys[currentFly].screenPos.x += Random.Range(-dupeMaxOffset, dupeMaxOffset);
		flys[currentFly].screenPos.y += Random.Range(-dupeMaxOffset, dupeMaxOffset);
		flys[currentFly].camSpacePos += new Vector3(Random.Range(-dupeMaxOffset, dupeMaxOffset), Random.Range(-dupeMaxOffset, dupeMaxOffset), Random.Range(-dupeMaxOffset, dupeMaxOffset));
		currentFly++;
		if (currentFly >= flys.Length) currentFly = 0;
	}

	public void LaunchAtWorldPos(Vector3 worldPos, int colorID, float points, float startAge) {
		Flyup newFlyup;
		newFlyup = flys[currentFly];
		newFlyup.age = startAge;
		// A random 0.9 to 1.1 scale on the ageing rate keeps flyups from finishing in lockstep.
		newFlyup.ageingScaler = UnityEngine.Random.RandomRange(0.9f, 1.1f);
		newFlyup.points = points;
		newFlyup.screenPos = new Vector3(0.0f, 0.0f, 0.0f);
		newFlyup.screenPos = mainCam.WorldToViewportPoint(worldPos);
		// Viewport 0..1 maps to -screenScalerX..+screenScalerX; e.g. x 0.75 with scaler 7 gives
		// 3.5.
		newFlyup.screenPos.x = 0.0f-screenScalerX+((newFlyup.screenPos.x)*screenScalerX*2.0f);
		newFlyup.screenPos.y = 0.0f-screenScalerY+((newFlyup.screenPos.y)*screenScalerY*2.0f);

		// The camera-space start is what the drawing pass eases from for world-position flyups.
		newFlyup.camSpacePos = mainCam.worldToCameraMatrix.MultiplyPoint3x4(worldPos);

		newFlyup.calculatePuzzleBaseLocationEveryFrame = false;

		if (isElite) {
			newFlyup.color = GlobalColors.GetEliteColorFromID(colorID);
		} else {
			newFlyup.color = GlobalColors.GetColorFromColorID(colorID);
		}
		newFlyup.playerNum = 1;
		flys[currentFly] = newFlyup;
		currentFly++;
		if (currentFly >= flys.Length) currentFly = 0;


		// Duplicates take the following slots and share the original's startAge.
		for (int i = 0; i < numDuplicateFlyupsToLaunch; i++) {
			LaunchDupe(newFlyup);
		}
	}

	public void Launch(int row, int col, int colorID, float points, int playerNum) {
		if (numQueuedFlyups < flyupsToLaunch.Length) {
			flyupsToLaunch[numQueuedFlyups].row = row;
			flyupsToLaunch[numQueuedFlyups].col = col;
			flyupsToLaunch[numQueuedFlyups].colorID = colorID;
			flyupsToLaunch[numQueuedFlyups].points = points;
			numQueuedFlyups++;
		}
	}
	
	private void OnCameraTransformUpdated() {
		// Queued cell flyups start at age 0 and re-read their puzzle row every frame, since the
		// row transform can move.
		if (numQueuedFlyups > 0) {
			for (int i = 0; i < numQueuedFlyups; i++) {
				LaunchParams lp = flyupsToLaunch[i];
				Flyup newFlyup = flys[currentFly];
				newFlyup.age = 0.0f;
				newFlyup.ageingScaler = UnityEngine.Random.RandomRange(0.9f, 1.1f);
				newFlyup.points = lp.points;
				newFlyup.row = lp.row;
				newFlyup.col = lp.col;
				newFlyup.calculatePuzzleBaseLocationEveryFrame = true;

				if (isElite) {
					newFlyup.color = GlobalColors.GetEliteColorFromID(lp.colorID);
				} else {
					newFlyup.color = GlobalColors.GetBlockColorFromColorID(lp.colorID);
				}
				newFlyup.playerNum = 1;
				flys[currentFly] = newFlyup;
				currentFly++;
				if (currentFly >= flys.Length) currentFly = 0;
			}
			numQueuedFlyups = 0;
		}

		//a tad goofy
		Vector3 resultant = new Vector3(0.0f, 0.0f, 0.0f);
		Transform slongBaseTransform = puzzleRenderer.GetRowTransform(0);
		Quaternion slongBaseRotation = Quaternion.identity;
		if (slongBaseTransform != null) {
			slongBaseRotation = slongBaseTransform.rotation;
		}
		// The start orientation is the base row's rotation tilted 90 degrees about x, and it
		// blends to the row rotation as the flyup progresses.
		Quaternion toWorldRotation = slongBaseRotation * Quaternion.AngleAxis(90f, Vector3.right);	//per the shader
		// The end point is converted from camera space to world every frame, so it stays fixed
		// relative to the camera.
		Vector3 correctScreenPos = mainCam.cameraToWorldMatrix.MultiplyPoint3x4(cameraSpacePosEnd);	//transform to unity camera space is THIS
		
		float transitionOrientation = 0;
		int numFlyupsTmp = 0;
		for (int i = 0; i < flys.Length; i++) {
			if (flys[i].age < 1f) {
				// Progress stays 0 until holdStillTime, then runs over 0.7 age units; e.g. with
				// 0.3, age 0.65 gives 0.5, and age 1 gives exactly 1.
				if (flys[i].age < holdStillTime) {
					transitionOrientation = 0.0f;
				} else {
					transitionOrientation = (flys[i].age - holdStillTime) / (0.4f+0.3f);
				}
				Vector3 curSize = Vector3.Lerp(spriteSize, spriteEndSize, transitionOrientation);

				// Cell flyups ease in world space from the cell's current position, while the
				// others ease in camera space and convert afterwards.
				if (flys[i].calculatePuzzleBaseLocationEveryFrame) {		//flyups that are corrrecting do the custom puzzle dependent thing
					Transform puzzleRow = puzzleRenderer.GetRowTransform(flys[i].row);
					Vector3 pos = Vector3.zero;
					pos.x = Game.Instance.GetStrafeFromPuzzleColumn(flys[i].col);
					pos = puzzleRow.rotation * pos;
					pos = puzzleRow.position + pos;
					resultant = Ease.easeInExpo_v3(pos, correctScreenPos, transitionOrientation);
				} else {
					Vector3 lerpPos = Ease.easeInExpo_v3(flys[i].camSpacePos, cameraSpacePosEnd, transitionOrientation);
					resultant = mainCam.cameraToWorldMatrix.MultiplyPoint3x4(lerpPos);
				}

				Quaternion curOrientation = Quaternion.Lerp(toWorldRotation, slongBaseRotation, transitionOrientation);
				spriteCache.AddOne(resultant, curOrientation, curSize, flys[i].color);
				numFlyupsTmp++;

				// Age grows 0.8 per second times the scale, so a flyup launched at age 0 lasts
				// about 1.25 s divided by its scale.
				flys[i].age += Time.deltaTime * 0.8f * flys[i].ageingScaler;
				// Points are broadcast once, on the frame age crosses 1, because the slot is
				// skipped afterwards; zero points broadcast nothing.
				if (flys[i].age >= 1f && flys[i].points > 0) {
					Messenger<float, int>.Broadcast("ScoreChanged", flys[i].points, 1);
				}
			}
		}

		// Clearing when nothing was drawn keeps last frame's sprites from lingering after the
		// final flyup expires.
		if (numFlyupsTmp < 1) spriteCache.Clear();
		spriteCache.Bake();
	}
}
