/*
 * Builds one row object per puzzle row and moves those rows along the highway at a shared ring
 * offset. Every LateUpdate it refills two sprite batches: one holds every grid cell and the other
 * holds only the matched cells. The ring offset blends between a far and a close value by camera
 * tilt. First person replaces it, and an elite jump pushes it further out. Each cell's drawn size
 * eases between preset sizes whenever its state changes, using per-cell tween state kept across
 * frames. Init must run before GameplayStart; until both have happened LateUpdate draws nothing,
 * and Messenger events swap materials and visibility in between.
 */
using UnityEngine;

public class PuzzleRenderer : MonoBehaviour
{

    public Puzzle puzzle;
    public float cellWidth;
    public float laneSpacing;
    public float cellHeight;

    public float puzzleBlockHeight = 0.125f;
    // Extra ring offset for the rows while jumping in the elite league.
    public float jumpingExtraRingOffset = 10.0f;

    public SpriteCache spriteCache;
    public SpriteCache spriteCacheMatches;

    /// <summary>
    /// Each column's local offset from its row's origin, centred across the puzzle width; the match
    /// offsets share the same x but sit 0.02 higher, so the match overlay is drawn above the grid
    /// cell.
    /// </summary>
    private Vector3[] colOffsets;
    private Vector3[] colOffsetsMatches;

    /// <summary>
    /// Cell sizes used as tween endpoints through tweenerSizes; only cellSizeMatched and
    /// cellSizeMatchedFull are also scaled directly by the match timer for the overlay.
    /// </summary>
    private Vector3 cellSize;
    private Vector3 cellSizeMatched;
    private Vector3 cellSizeMatchedFull;
    private Vector3 cellSizeColorNotMatched;

    /// <summary>
    /// One transform per puzzle row, built in Init. LateUpdate indexes them by every y below
    /// puzzle.height, so the row count from CharacterManager must be at least the puzzle height.
    /// </summary>
    private Transform[] rowTransforms;
    public GameObject prefabPuzzleRow;
    private AttachToHighway_ManualUpdate[] highwayAttaches;
    private bool usedInGame = true;
    public float rowSpacing;
    /// <summary>
    /// Chooses between the black and white material pairs in SetGridMaterial.
    /// </summary>
    private bool gridIsBlack = true;

    public float cellWidthMatched;
    public float cellHeightMatched;

    public float ringOffsetFar;
    public float ringOffsetClose;
    public CameraTricky camTricky;
    public Surfer surfer;

    public GameObject puzzleClone;
    public GameObject flyups;

    bool isElite = false;

    /// <summary>
    /// Set at the end of Init, so a colour change received earlier is only stored and is applied by
    /// the SetGridMaterial call inside Init.
    /// </summary>
    private bool hasStarted = false;
    private int renderQueueGrid;
    private int renderQueueMatches;

    /// <summary>
    /// Tween state indexed [column, row]. CellTweener is a struct, so LateUpdate copies an entry
    /// out, edits the copy and writes it back.
    /// </summary>
    private CellTweener[,] tweens;
    /// <summary>
    /// Both arrays are indexed by the pool id that LateUpdate picks for a cell; each duration
    /// belongs to the size of the same index.
    /// </summary>
    private Vector3[] tweenerSizes;
    private float[] tweenerDurations;
    /// <summary>
    /// Cached in Init and hides the inherited transform property for this class.
    /// </summary>
    private new Transform transform;

    public Material luaPuzzleMaterial;
    public Material luaPuzzleMatchMaterial;
    public Material luaPuzzleFlyupMaterial;

    // Lua hook to disable the puzzle clone
    public bool luaUsePuzzleClone = true;

    /// <summary>
    /// Each subscription has a matching removal in OnDisable, so a disabled renderer receives none
    /// of these messages.
    /// </summary>
    void OnEnable()
    {
        Messenger.AddListener("GameplayStart", OnGameplayStart);
        Messenger.AddListener("GameplayEnd", OnGameplayEnd);
        Messenger<bool>.AddListener("UpdateGridColorIsBlack", OnUpdateGridColorIsBlack);
        Messenger<Material, Material, Material>.AddListener("SetPuzzleMaterials", OnSetPuzzleMaterials);
        Messenger.AddListener("AdvancingPastLobby", OnAdvancingPastLobby);
        Messenger<bool>.AddListener("SetPuzzleUseClone", OnSetPuzzleUseClone);
    }


    void OnDisable()
    {
        Messenger.RemoveListener("GameplayStart", OnGameplayStart);
        Messenger.RemoveListener("GameplayEnd", OnGameplayEnd);
        Messenger<bool>.RemoveListener("UpdateGridColorIsBlack", OnUpdateGridColorIsBlack);
        Messenger<Material, Material, Material>.RemoveListener("SetPuzzleMaterials", OnSetPuzzleMaterials);
        Messenger.RemoveListener("AdvancingPastLobby", OnAdvancingPastLobby);
        Messenger<bool>.RemoveListener("SetPuzzleUseClone", OnSetPuzzleUseClone);

    }

    void OnSetPuzzleUseClone(bool b)
    {
        luaUsePuzzleClone = b;
    }

    /// <summary>
    /// Only stores the materials; they take effect the next time OnAdvancingPastLobby runs.
    /// </summary>
    void OnSetPuzzleMaterials(Material puzzleMaterial, Material puzzleMatchMaterial, Material puzzleFlyupMaterial)
    {
        luaPuzzleMaterial = puzzleMaterial;
        luaPuzzleMatchMaterial = puzzleMatchMaterial;
        luaPuzzleFlyupMaterial = puzzleFlyupMaterial;
    }

    /// <summary>
    /// Applies whichever stored materials are non-null and leaves the others in place. The render
    /// queue is set again after each swap because the new material carries its own queue. The queue
    /// values are read in Init and are still zero before it runs.
    /// </summary>
    void OnAdvancingPastLobby()
    {
        if (luaPuzzleMaterial != null)
        {
            gameObject.GetComponent<Renderer>().sharedMaterial = luaPuzzleMaterial;
            puzzleClone.GetComponent<Renderer>().sharedMaterial = luaPuzzleMaterial;
            gameObject.GetComponent<Renderer>().sharedMaterial.renderQueue = renderQueueGrid;
        }

        if (luaPuzzleMatchMaterial != null)
        {
            gridMatchRenderer.GetComponent<Renderer>().sharedMaterial = luaPuzzleMatchMaterial;
            gridMatchRenderer.GetComponent<Renderer>().sharedMaterial.renderQueue = renderQueueMatches;
        }

        if (luaPuzzleFlyupMaterial != null)
        {
            flyups.GetComponent<Renderer>().sharedMaterial = luaPuzzleFlyupMaterial;
        }

        // Fix scaling issue in lobby
        if (!luaUsePuzzleClone )
        {
            puzzleClone.SetActive(false);
        }
    }

    /// <summary>
    /// Toggles the grid, match and clone renderers together; the flyups renderer is not touched.
    /// </summary>
    public void Show(bool isVisible)
    {
        this.gameObject.GetComponent<Renderer>().enabled = isVisible;
        gridMatchRenderer.GetComponent<Renderer>().enabled = isVisible;
        puzzleClone.GetComponent<Renderer>().enabled = isVisible;
    }

    /// <summary>
    /// Picks the black or white pair for both the grid and the match overlay. Writing renderQueue
    /// on a sharedMaterial changes the material asset itself, so every renderer using it gets the
    /// new queue.
    /// </summary>
    private void SetGridMaterial()
    {
        GetComponent<Renderer>().sharedMaterial = gridIsBlack ? gridMaterialBlack : gridMaterialWhite;
        gridMatchRenderer.GetComponent<Renderer>().sharedMaterial = gridIsBlack ? gridMatchMaterialBlack : gridMatchMaterialWhite;
        GetComponent<Renderer>().sharedMaterial.renderQueue = renderQueueGrid;
        gridMatchRenderer.GetComponent<Renderer>().sharedMaterial.renderQueue = renderQueueMatches;
    }

    /// <summary>
    /// Always stores the flag, but swaps materials only once Init has read the render queues.
    /// </summary>
    void OnUpdateGridColorIsBlack(bool isBlack)
    {
        this.gridIsBlack = isBlack;
        if (hasStarted)
        {
            SetGridMaterial();
        }
    }

    public GameObject gridMatchRenderer;
    public Material gridMaterialWhite;
    public Material gridMaterialBlack;
    public Material gridMatchMaterialWhite;
    public Material gridMatchMaterialBlack;

    public float ringOffsetFirst; // first person ring offset

    bool hasInited = false;
    int numRows = 7;

    // This function had to be moved out of OnEnable to fix Editor crashes. Instances have been shown to enable slowly between frames.
    public void Init()
    {
        // Later calls return here, so the rows are built only once per instance.
        if (hasInited)
            return;

        transform = gameObject.transform;

        numRows = CharacterManager.Instance.puzzleRows;
        rowTransforms = new Transform[numRows];
        highwayAttaches = new AttachToHighway_ManualUpdate[numRows];
        for (int i = 0; i < numRows; i++)
        {
            // Each row is spawned at the origin and parented to this object; LateUpdate positions
            // it through its highway attachment.
            GameObject go = (GameObject)Instantiate(prefabPuzzleRow, Vector3.zero, Quaternion.identity);
            rowTransforms[i] = go.transform;
            rowTransforms[i].parent = transform;

            // The row prefab must carry an AttachToHighway_ManualUpdate, or the ring-offset
            // assignment below fails on a null entry; if there are several, the last one found is
            // kept.
            Component[] comps = go.GetComponents<Component>();

            for (int x = 0; x < comps.Length; x++)
            {
                if (comps[x] is AttachToHighway_ManualUpdate)
                {
                    highwayAttaches[i] = (AttachToHighway_ManualUpdate)comps[x];
                }
            }


            // Starting offsets: row 0 sits at ringOffsetClose and each later row is rowSpacing
            // further on. LateUpdate overwrites these every frame.
            highwayAttaches[i].ringOffset = ringOffsetClose + i*rowSpacing;
        }

        // for offsetting obstacles setting purposes
        Game.Instance.laneSpacing = laneSpacing;

        usedInGame = true;
        // The size for a cell with a negative colorID is half the configured width and height;
        // cellSizeMatched is built the same way from the matched dimensions.
        cellSize = new Vector3(cellWidth/2, cellHeight/2, 0);

        // cellSizeColorNotMatched is the mesh size of a colored, unmatched cell.
        cellSizeColorNotMatched = new Vector3(1.2f, 0.425f, 0);

        cellSizeMatched = new Vector3(cellWidthMatched/2, cellHeightMatched/2, 0);
        cellSizeMatchedFull = new Vector3(1.75f, 0.55f, 0);
        Vector3 cellSizeMatchedTop = new Vector3(2f, 0.6f, 0);

        // Indices match the pool ids picked in LateUpdate: 0 for a negative colorID, 1 for colored
        // and unmatched, 2 for matched, 3 for matched in a column full of matches.
        tweenerSizes = new Vector3[5];
        tweenerSizes[0] = cellSize;
        tweenerSizes[1] = cellSizeColorNotMatched;
        tweenerSizes[2] = cellSizeMatched;
        tweenerSizes[3] = cellSizeMatchedFull;
        tweenerSizes[4] = cellSizeMatchedTop;

        tweenerDurations = new float[tweenerSizes.Length];
        tweenerDurations[0] = 0.2f;
        tweenerDurations[1] = puzzle.blockFallDuration; // NOTE: same as fall duration.
        tweenerDurations[2] = 0.25f;
        tweenerDurations[3] = 0.25f;
        tweenerDurations[4] = 0.25f;

        colOffsets = new Vector3[puzzle.width];
        colOffsetsMatches = new Vector3[puzzle.width];
        // Worked example with laneSpacing 1: width 4 gives left = -2, and the even-width half lane
        // shifts the columns to -1.5, -0.5, 0.5, 1.5. Width 5 also gives left = -2 through integer
        // division and no shift, so the columns are -2 to 2.
        float left = -laneSpacing * (puzzle.width / 2);
        float puzzleHeightForMatches = (puzzleBlockHeight + 0.02f);
        bool isWidthEven = ((puzzle.width % 2) == 0);
        for (int i = 0; i < puzzle.width; i++)
        {
            // Shifted by half a lane for even grid sizes
            colOffsets[i] = new Vector3((isWidthEven ? laneSpacing * 0.5f : 0) + left + laneSpacing * i, puzzleBlockHeight, 0);

            colOffsetsMatches[i] = new Vector3((isWidthEven ? laneSpacing * 0.5f : 0) + left + laneSpacing * i, puzzleHeightForMatches, 0);
        }

        // Both this object and gridMatchRenderer must carry SetMaterialRenderQueue; its values are
        // reapplied whenever materials are swapped.
        renderQueueGrid = gameObject.GetComponent<SetMaterialRenderQueue>().renderQueue;
        renderQueueMatches = gridMatchRenderer.GetComponent<SetMaterialRenderQueue>().renderQueue;
        SetGridMaterial();

        hasStarted = true;
        hasInited = true;
    }

    // Called AFTER building everything so all the other modules and things have initialized beforehand
    private bool gameplayStarted = false;
    void OnGameplayStart()
    {
        // gameplayStarted is never cleared, so only the first GameplayStart message does this
        // setup.
        if (gameplayStarted == true) return;
        gameplayStarted = true;
        isElite = Game.Instance.GetLeague() == Game.Leagues.Elite;

        // This enables the rendering.
        enabled = true;

        if (usedInGame)
        {
            // Both caches are sized for one sprite per cell; LateUpdate adds exactly width ×
            // height sprites to spriteCache every frame.
            spriteCache.Init(puzzle.width * puzzle.height);
            spriteCacheMatches.Init(puzzle.width * puzzle.height);
        }

        tweens = new CellTweener[puzzle.width, puzzle.height];
        // Reseting every block to type 0 just to the tweens are type 0 when it starts as well.
        for (int x = 0; x < puzzle.width; x++)
        {
            for (int y = 0; y < puzzle.height; y++)
            {
                tweens[x, y].fromType = 0;
                tweens[x, y].toType = 0;
            }
        }
    }

    void OnGameplayEnd()
    {

    }


    /// <summary>
    /// Returns null before Init or for a row at or past the row count; row must not be negative.
    /// </summary>
    public Transform GetRowTransform(int row)
    {
        if (rowTransforms != null && row < rowTransforms.Length)
        {
            return rowTransforms[row];
        }
        return null;
    }

    /// <summary>
    /// age is the fraction of the tween's duration, from 0 at the start to 1 at the end, shaped by
    /// the ease-out-expo curve.
    /// </summary>
    private Vector3 TweenCellSize(Vector3 startSize, Vector3 destSize, float age)
    {
        return Ease.easeOutExpo_v3(startSize, destSize, age);
    }

    /// <summary>
    /// Cleared by SetRingOffset; no code here sets it back, so the manual offset holds from then
    /// on.
    /// </summary>
    bool useAutomaticRingOffset = true;
    public void SetRingOffset(float offset)
    {
        ringOffset = offset;
        useAutomaticRingOffset = false;
    }

    /// <summary>
    /// Same formula LateUpdate gives each row. For example, ringOffset 4, rowSpacing 1.5 and row 2
    /// give 7.
    /// </summary>
    public float GetRowRingOffset(int row)
    {
        return ringOffset + row * rowSpacing;
    }

    private float ringOffset;
    /// <summary>
    /// Rows are moved first, so the cell loop below reads this frame's row positions and rotations.
    /// Nothing runs until both Init and GameplayStart have happened.
    /// </summary>
    private void LateUpdate()
    {
        if (!usedInGame || !gameplayStarted || !hasInited) return;
        bool isElite = (Game.Instance.GetLeague() == Game.Leagues.Elite);

        {
            float tiltBias = camTricky.biasSmooth;
            if (useAutomaticRingOffset)
            {
                // Blends from far to close by camera tilt bias. With far 10, close 4 and bias 0.5
                // the offset is 7.
                ringOffset = ringOffsetFar + tiltBias * (ringOffsetClose - ringOffsetFar);

                // Need to use a guard clause in order to not mess up the 1st person setting
                if (camTricky.GetIsFirstPerson())
                {

                    ringOffset = this.ringOffsetFirst;
                }

                // NOTE: Offsets the row slightly when the player is jumping in the elite league.
                if (surfer.isJumping & isElite)
                {
                    // The push grows with jump height and is capped once the height reaches 50. A
                    // height of 25 with jumpingExtraRingOffset 10 adds 5.
                    float matchBlockRingOffsetBias = Mathf.Clamp01(surfer.jumpHeight / 50.0f);
                    ringOffset += jumpingExtraRingOffset * matchBlockRingOffsetBias;
                }
            }
        }


        // Looping through all rows with their own ring offset
        for (int i = 0; i < highwayAttaches.Length; i++)
        {
            // Update_Manual must run here, before the cell loop, so that rowTransforms already
            // hold this frame's pose.
            highwayAttaches[i].ringOffset = ringOffset + i * rowSpacing;
            highwayAttaches[i].Update_Manual();
        }

        // Rotation that lays the cells flat on the row
        Quaternion cellRot = Quaternion.AngleAxis(90, Vector3.right);

        // The match overlay shrinks with the timer; for example a timer at 0.05 is raised to 0.15
        // below.
        float matchTimerPercent = puzzle.GetMatchTimerPercent();
        // Stop the match grid from being potentially invisible.
        matchTimerPercent = Mathf.Max(0.15f, matchTimerPercent);
        Vector3 cellScaleMatches = cellSizeMatched * matchTimerPercent;
        Vector3 cellScaleMatchesFull = cellSizeMatchedFull * matchTimerPercent;
        int matchedCells = 0;
        Color cellColor = Color.white;
        Vector2 uvOrigin = Vector2.zero;
        Vector2 uvSize = Vector2.zero;
        int poolID = 0;
        bool isMatched;
        Quaternion cellRotation = Quaternion.identity;
        Vector3 drawScale = Vector3.zero;

        for (int x = 0; x < puzzle.width; x++)
        {
            for (int y = 0; y < puzzle.height; y++)
            {
                isMatched = false;
                // Rotate the column offsets by the row's rotation.
                Vector3 size = rowTransforms[y].rotation * colOffsets[x];
                Vector3 matchSize = rowTransforms[y].rotation * colOffsetsMatches[x];

                // NOTE: This part of the code is changing which sprite block to draw as well as which size for the jelly according to
                // its color ID.
                if (puzzle.cells[x, y].colorID < 0)
                {
                    cellColor = Color.white;
                    poolID = 0;
                    uvOrigin = new Vector2(0, 1);
                    uvSize = new Vector2(0.5f, 0.5f);
                }
                else
                {
                    if (isElite)
                    {
                        cellColor = GlobalColors.GetEliteColorFromID(puzzle.cells[x, y].colorID);
                    }
                    else
                    {
                        cellColor = GlobalColors.GetBlockColorFromColorID(puzzle.cells[x, y].colorID);
                    }
                    if (puzzle.cells[x, y].isMatched)
                    {
                        isMatched = true;
                        // A matched cell uses pool 3 when its whole column is full of matches and
                        // pool 2 otherwise; each pool picks its own UV region.
                        if (puzzle.isColFullWithMatches[x])
                        {
                            poolID = 3;
                            uvOrigin = new Vector2(0.5f, 0.5f);
                            uvSize = new Vector2(1, 0);
                        }
                        else
                        {
                            poolID = 2;
                            uvOrigin = new Vector2(0.5f, 1);
                            uvSize = new Vector2(1, 0.5f);
                        }
                    }
                    else
                    {
                        poolID = 1;
                        uvOrigin = new Vector2(0.5f, 1);
                        uvSize = new Vector2(1, 0.5f);
                    }
                }

                // Combines the row's rotation with the fixed 90-degree turn, so cells lie flat
                // along the track.
                cellRotation = rowTransforms[y].rotation * cellRot;
                if (isMatched)
                {
                    // A matched cell is drawn twice: here in the overlay at the raised offset with
                    // a timer-scaled size, and again in the main grid below. A poolID above 2
                    // means pool 3, which uses the full-column size.
                    spriteCacheMatches.AddOne(rowTransforms[y].position + matchSize, cellRotation, (poolID > 2 ? cellScaleMatchesFull : cellScaleMatches));
                    matchedCells++;
                }

                CellTweener cellTween = tweens[x, y];
                // When the target pool changes, the tween restarts from the previous target's full
                // size, not from the size drawn mid-tween.
                if (cellTween.toType != poolID)
                {
                    cellTween.fromType = cellTween.toType;
                    cellTween.toType = poolID;
                    cellTween.tweenAge = 0;
                }
                cellTween.tweenAge += Time.deltaTime;

                // For example, a change from pool 1 to pool 2 with duration 0.25, seen 0.1 s
                // later, eases at fraction 0.4. Once the age passes the duration, the cell snaps
                // to the target size.
                drawScale = cellTween.tweenAge < tweenerDurations[cellTween.toType] ? TweenCellSize(tweenerSizes[cellTween.fromType], tweenerSizes[cellTween.toType], cellTween.tweenAge / tweenerDurations[cellTween.toType]) : tweenerSizes[cellTween.toType];

                // Core draw of the grid.
                spriteCache.AddOne(rowTransforms[y].position + size, cellRotation, drawScale, cellColor, uvOrigin, uvSize);

                // Writes the edited copy back into the array.
                tweens[x, y] = cellTween;
            }
        }

        // The overlay is baked only when a matched cell was added this frame; otherwise it is
        // cleared instead of baked.
        if (matchedCells > 0) spriteCacheMatches.Bake(false);
        else spriteCacheMatches.Clear();

        spriteCache.Bake(false);
    }

    /// <summary>
    /// fromType and toType are pool ids that index tweenerSizes and tweenerDurations; tweenAge
    /// counts seconds since the last change of target.
    /// </summary>
    private struct CellTweener
    {
        public int fromType;
        public int toType;
        public float tweenAge;
        public float tweenDuration;
    }
}
