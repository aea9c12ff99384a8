/*
 * Keeps a width-by-height grid of colored blocks, one column per lane, lowers floating blocks one
 * row on a timer, finds connected same-colored groups, and scores and removes them. Init runs
 * once, after the gameplay mode is read. It sizes the grid from CharacterManager and subscribes to
 * jump, landing, crash and traffic messages. Launchers reserve a row with AddPlaceholderBlock, and
 * the block later arrives through AddBlock, which resets both timers and handles full columns and
 * grey blocks. Timed and landing collections go through a coroutine that first broadcasts
 * PuzzleCollectingMatches so Lua mods can act, then CollectAllMatchesReal launches flyups and
 * empties the matched cells.
 */
using System.Collections;
using UnityEngine;

public class Puzzle : MonoBehaviour
{
    /// <summary>
    /// Set in OnEnable and cleared in OnDisable, so it is null while the component is disabled.
    /// </summary>
    public static Puzzle instance;

    /// <summary>
    /// Init overwrites both width and height with CharacterManager's puzzleCols and puzzleRows, so
    /// these inspector values only apply before Init.
    /// </summary>
    public int width = 3; // num lanes
    public int height = 7; // num blocks 'up' (rows) the field can get

    public int minMatchSizeTricky = 1;
    public int minMatchSizePuzzle = 3;
    public float matchDurationTrickyMode = 1.0f;
    public float matchDurationCasual = 1.0f;
    public float matchDurationPuzzleMode = 0.75f;
    public float blockFallDuration = 0.3f;
    public float matchCollectionDelayOnLanding = 0.5f;

    /// <summary>
    /// Holds the last ScoreMultiplierAttained value truncated to an int (2.7 becomes 2), and goes
    /// back to 1 on ClearScoreMultiplier.
    /// </summary>
    private int bestScoreMultiplierCollected = 1;

    public Flyups flyups;

    /// <summary>
    /// colorID -1 means an empty cell, and CharacterManager's greyBlockType marks a grey stone.
    /// isTouched is flood-fill scratch. isMatched and matchSize describe the group the cell belongs
    /// to, and colsTouched holds the columns that group spans.
    /// </summary>
    public struct Cell
    {
        public int colorID;
        public bool isTouched;
        public bool isMatched;
        public bool[] colsTouched;
        public int matchSize;
        public bool isAirborneElite;
    }

    /// <summary>
    /// Indexed [column, row]; row 0 is the bottom, since LowerAllBlocksByOne moves blocks toward
    /// lower row numbers.
    /// </summary>
    public Cell[,] cells;
    /// <summary>
    /// Seconds since the last reset; when it passes matchCollectionTime, Update starts a
    /// collection. Added blocks, collected traffic, landings and any block movement reset it.
    /// </summary>
    public float matchTimer;

    /// <summary>
    /// Recomputed inside GetTrickMultiplier: true when the matched cells in that column number at
    /// least height.
    /// </summary>
    [HideInInspector]
    public bool[] isColFullWithMatches;

    int[] incomingCounts; // number of pending blocks coming in from a launcher, overfill prevention (# of rows, one for each lane)

    float blockFallTimer; // this drops the blocks

    /// <summary>
    /// True from PlayerJumped until a landing or crash landing; while set, Update's timed
    /// collection does not start.
    /// </summary>
    bool isJumping;
    bool isPuzzle;
    int _numMatchedCells;
    int _numFilledCells;
    /// <summary>
    /// True only when the league is Elite; changes how AddBlock treats a full column.
    /// </summary>
    bool isElite;

    float storedMultiplier;

    KeyCode keyCode_X;

    /// <summary>
    /// Realtime at which each column reached its top row, measured against
    /// fullGrid_CollectionGraceTime before an overflow forces a collection; set to -1 after a grey
    /// block.
    /// </summary>
    float[] colFullTimes;
    /// <summary>
    /// Realtime of the last landing with at least 1.5 s of air, measured against
    /// landing_CollectionGraceTime.
    /// </summary>
    float landingTime;

    PuzzleRenderer puzzleRenderer;
    PuzzleTransitionBlocks puzzleTransitionBlocks;

    private bool hasInited;
    /// <summary>
    /// While true, matchTimer is frozen, though blocks keep falling.
    /// </summary>
    bool isOnRail;

    int blocksInARow;
    /// <summary>
    /// Set when CollectAllMatches runs a collection directly from inside the Lua collecting
    /// handler, so the coroutine that broadcast to Lua does not collect a second time.
    /// </summary>
    bool luaForcedCollectionWhileInCoroutine;
    /// <summary>
    /// Allows only one collection coroutine at a time; a start while one is running exits at once.
    /// </summary>
    bool collectorCoroutineRunning;
    /// <summary>
    /// Together with isElite, skips timed collection in Update and makes a full column drop its
    /// bottom block in AddBlock.
    /// </summary>
    bool eliteOnlyClearsOnJump;

    bool[] colsTouched;//scratchpad

    /// <summary>
    /// Value from the most recent MarkMatchedCells; counts non-grey blocks only.
    /// </summary>
    public int numFilledCells
    {
        get { return _numFilledCells; }
    }

    /// <summary>
    /// Subscribed in Awake so the mode and early-highway events can reach the component before Init
    /// has run.
    /// </summary>
    void Awake()
    {
        Messenger.AddListener("GameplayModeSet", new Callback(OnGameplayModeSet));
        Messenger<TrackServer.Node[]>.AddListener("HighwayBuilt_EarlyOne", OnHighwayBuilt_EarlyOne);
    }

    // the grid is set up once the mode's rules are read and before the blocks are placed in lanes
    void OnHighwayBuilt_EarlyOne(TrackServer.Node[] rings)
    {
        Init();
    }

    void OnGameplayModeSet()
    {
        CheckGameplayMode();
    }

    /// <summary>
    /// Called both from the mode event and from Init, so the flags are current whichever happens
    /// first.
    /// </summary>
    void CheckGameplayMode()
    {
        isPuzzle = Game.Instance.mode == Game.Modes.Puzzle;
        isElite = false;
        if (Game.Instance.GetLeague() != Game.Leagues.Casual && Game.Instance.GetLeague() != Game.Leagues.Pro &&
            Game.Instance.GetLeague() == Game.Leagues.Elite)
        {
            isElite = true;
        }
    }

    /// <summary>
    /// hasInited makes this idempotent, so a repeated highway event neither resets the grid nor
    /// subscribes the listeners twice.
    /// </summary>
    public void Init()
    {
        if (hasInited) return;

        CheckGameplayMode();

        height = CharacterManager.Instance.puzzleRows;
        width = CharacterManager.Instance.puzzleCols;

        // Publishes the column count as the game's lane count, tying lanes to grid columns.
        Game.Instance.laneCount = width;

        isColFullWithMatches = new bool[width];

        // A fresh struct array has colorID 0 in every cell, which would read as a full grid of
        // color 0; ClearAllCells sets them to -1 (empty).
        cells = new Cell[width, height];

        ClearAllCells();

        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                // Each cell needs its own array before the first MarkMatchedCells, because
                // ClearMatchedMarkers writes into every cell's colsTouched.
                cells[i, j].colsTouched = new bool[width];
            }
        }

        incomingCounts = new int[width];
        colFullTimes = new float[width];

        landingTime = 0;

        // These listeners are added only once, because of the hasInited guard, and are removed in
        // OnDestroy.
        Messenger<float>.AddListener("PlayerJumped", new Callback<float>(OnPlayerJumped));
        Messenger<int, float>.AddListener("PlayerLandedFromDistanceTime", new Callback<int, float>(OnPlayerLandedFromDistance));
        Messenger.AddListener("PlayerCrashLanded", new Callback(OnPlayerCrashLanded));
        Messenger.AddListener("PlayerFailedToJump", new Callback(OnPlayerFailedToJump));
        Messenger<int, int, Vector3>.AddListener("TrafficCollected", new Callback<int, int, Vector3>(OnTrafficCollected));
        Messenger<float>.AddListener("ScoreMultiplierAttained", new Callback<float>(OnScoreMultiplierAttained));
        Messenger.AddListener("ClearScoreMultiplier", new Callback(OnClearScoreMultiplier));
        Messenger<int>.AddListener("BlocksInARowUpdate", new Callback<int>(OnBlocksInARowUpdate));

        hasInited = true;

        // PuzzleRenderer and PuzzleTransitionBlocks are expected on the same GameObject as this
        // component.
        puzzleRenderer = gameObject.GetComponent<PuzzleRenderer>();
        puzzleRenderer.Init();
        puzzleTransitionBlocks = gameObject.GetComponent<PuzzleTransitionBlocks>();
    }

    public float GetPuzzleRowTrackLocation(int i)
    {
        return puzzleRenderer.GetRowRingOffset(i);
    }

    public void SetIsOnRail(bool isOn)
    {
        this.isOnRail = isOn;
    }

    public void LandAllTransitionBlocksNow()
    {
        puzzleTransitionBlocks.LandAllTransitionBlocksNow();
    }

    /// <summary>
    /// Resetting the match timer keeps the grid from being collected while a block is in flight.
    /// The component is looked up lazily so this also works before Init.
    /// </summary>
    public void LaunchTransitionBlock(int type, float startStrafe, int destCol, bool addAtTop, float? flightTime = null, string powerupName = null, bool shrinkDown = true)
    {
        if (puzzleTransitionBlocks == null)
        {
            puzzleTransitionBlocks = gameObject.GetComponent<PuzzleTransitionBlocks>();
        }

        ResetMatchTimer();
        puzzleTransitionBlocks.LaunchAtStrafe(type, startStrafe, destCol, 0f, Vector3.zero, false, addAtTop, flightTime: flightTime, powerupName: powerupName, shrinkDown: shrinkDown);
    }

    /// <summary>
    /// Looks up the renderer lazily because the offset can be set before Init has run.
    /// </summary>
    public void SetTrackOffset(float offset)
    {
        {
            if (puzzleRenderer == null)
            {
                puzzleRenderer = gameObject.GetComponent<PuzzleRenderer>();
            }
            puzzleRenderer.SetRingOffset(offset);
        }
    }

    public int GetNumMatchedCells()
    {
        return _numMatchedCells;
    }

    /// <summary>
    /// In grid mode outside the Casual league: matched/(height*2), plus 0.25 for each fully matched
    /// column, plus 1. With height 7 and one full column of 7 matches, that is 0.5 + 0.25 + 1 =
    /// 1.75. Otherwise it is blocksInARow*0.1, capped at 9, plus 1, so 25 blocks give 3.5. The
    /// result is then raised to minimumMultiplier.
    /// </summary>
    public float GetTrickMultiplier()
    {
        if (!hasInited)
        {
            // Before Init the grid does not exist, so this returns 1 without applying
            // minimumMultiplier.
            return 1.0f;
        }

        float mult;
        if (CharacterManager.Instance.usePuzzleGrid && Game.Instance.GetLeague() != Game.Leagues.Casual)
        {
            mult = _numMatchedCells / (float)(this.height * 2);
            // bonus for full column
            for (int i = 0; i < width; i++)
            {
                // Writes isColFullWithMatches as a side effect, using isMatched from the last
                // MarkMatchedCells.
                isColFullWithMatches[i] = GetColMatchesCount(i) >= this.height;
                if (isColFullWithMatches[i])
                {
                    mult += 0.25f;
                }
            }
        }
        else
        {
            mult = blocksInARow * 0.1f;
            mult = Mathf.Min(9f, mult);
        }

        mult += 1.0f;
        return (Mathf.Max(CharacterManager.Instance.minimumMultiplier, mult));
    }

    void OnEnable()
    {
        instance = this;
    }

    void OnDisable()
    {
        instance = null;
    }

    // Init adds these once, so they are kept while the puzzle is disabled and enabled again
    void OnDestroy()
    {
        // A new delegate to the same method on the same instance compares equal to the one added,
        // so the removal matches it.
        Messenger<float>.RemoveListener("PlayerJumped", new Callback<float>(OnPlayerJumped));
        Messenger<int, float>.RemoveListener("PlayerLandedFromDistanceTime", new Callback<int, float>(OnPlayerLandedFromDistance));
        Messenger.RemoveListener("PlayerCrashLanded", new Callback(OnPlayerCrashLanded));
        Messenger.RemoveListener("PlayerFailedToJump", new Callback(OnPlayerFailedToJump));
        Messenger.RemoveListener("GameplayModeSet", new Callback(OnGameplayModeSet));
        Messenger<TrackServer.Node[]>.RemoveListener("HighwayBuilt_EarlyOne", OnHighwayBuilt_EarlyOne);
        Messenger<int, int, Vector3>.RemoveListener("TrafficCollected", new Callback<int, int, Vector3>(OnTrafficCollected));
        Messenger<float>.RemoveListener("ScoreMultiplierAttained", new Callback<float>(OnScoreMultiplierAttained));
        Messenger.RemoveListener("ClearScoreMultiplier", new Callback(OnClearScoreMultiplier));

        Messenger<int>.RemoveListener("BlocksInARowUpdate", new Callback<int>(OnBlocksInARowUpdate));
    }

    private void OnBlocksInARowUpdate(int count)
    {
        blocksInARow = count;
    }

    private void OnScoreMultiplierAttained(float multiplier)
    {
        bestScoreMultiplierCollected = (int)multiplier;
    }

    private void OnClearScoreMultiplier()
    {
        bestScoreMultiplierCollected = 1;
    }

    /// <summary>
    /// Collected traffic restarts the match timer and delays the next timed collection.
    /// </summary>
    private void OnTrafficCollected(int type, int lane, Vector3 pos)
    {
        ResetMatchTimer();
    }

    void Update()
    {
        if (!hasInited)
            return;

        if (!isOnRail)
            matchTimer += Time.deltaTime;
        blockFallTimer += Time.deltaTime; 

        // The timer resets even while jumping, so a period that ends in the air passes without a
        // collection and a full new period must pass.
        if (matchTimer > CharacterManager.Instance.matchCollectionTime)
        {
            matchTimer = 0;
            if (!isJumping)
            {
                if (!isElite || !eliteOnlyClearsOnJump)
                {
                    StartCoroutine(CollectAllMatchesAfterFirstNotifyingLua(1f));
                }
            }
        }
        // Every puzzleBlockFallDuration seconds, each block with an empty cell below it drops one
        // row.
        if (blockFallTimer > CharacterManager.Instance.puzzleBlockFallDuration)
        {
            blockFallTimer = 0;
            LowerAllBlocksByOne();
        }
    }

    /// <summary>
    /// Runs from 0 up to just over 1, since Update resets matchTimer in the frame it passes
    /// matchCollectionTime.
    /// </summary>
    public float GetMatchTimerPercent()
    {
        return matchTimer / CharacterManager.Instance.matchCollectionTime;
    }

    /// <summary>
    /// Empties grey stones that have reached the bottom row; the loop variable j walks the columns.
    /// </summary>
    void ClearBottomedStones()
    {
        for (int j = 0; j < width; j++)
        {
            if (cells[j, 0].colorID == CharacterManager.Instance.greyBlockType)
            {
                cells[j, 0].colorID = -1;
            }
        }
    }

    /// <summary>
    /// Works in one pass from the bottom up. A block moves into an empty cell below it, and the
    /// loop then pulls the next block into the cell it left, so each block drops at most one row
    /// per call. For example, rows [empty, A, B] become [A, B, empty].
    /// </summary>
    void LowerAllBlocksByOne()
    {
        int m = 0;

        // Clear out bottomed stones first
        if (CharacterManager.Instance.greyBlockMode != CharacterManager.GREYBLOCKMODE.stayingrid_permanent)
        {
            ClearBottomedStones();
        }

        for (int i = 0; i < height - 1; i++)
        {
            for (int j = 0; j < width; j++)
            {
                if (cells[j, i].colorID < 0)
                {
                    if (cells[j, i + 1].colorID >= 0)
                    {
                        cells[j, i] = cells[j, i + 1];
                        cells[j, i + 1].colorID = -1;
                        m++;
                    }
                }
                else if (cells[j, i + 1].colorID == CharacterManager.Instance.greyBlockType &&
                    CharacterManager.Instance.greyBlockMode != CharacterManager.GREYBLOCKMODE.none &&
                    CharacterManager.Instance.greyBlockMode != CharacterManager.GREYBLOCKMODE.stayingrid_permanent)
                {
                    if (CharacterManager.Instance.greyBlockMode == CharacterManager.GREYBLOCKMODE.deletesingle)
                    {
                        cells[j, i].colorID = -1;
                    }
                    else
                    {
                        cells[j, i].colorID = CharacterManager.Instance.greyBlockType;
                    }
                    cells[j, i].isAirborneElite = false;

                    cells[j, i+1].colorID = -1;
                    MarkMatchedCells();
                }
            }
        }

        // Matches are re-marked and collection is delayed only when something actually moved.
        if (m > 0)
        {
            MarkMatchedCells();
            ResetMatchTimer();
        }
    }

    public void ResetMatchTimer()
    {
        matchTimer = 0;

    }

    public void ResetBlockFallTimer()
    {
        blockFallTimer = 0;

    }

    /// <summary>
    /// Always goes through the coroutine with multiplier 1 and sound enabled.
    /// </summary>
    void CollectAllMatches(bool isForceClear = false)
    {
        StartCoroutine(CollectAllMatchesAfterFirstNotifyingLua(1.0f, false, true, isForceClear));
    }

    /// <summary>
    /// Inside Lua's collecting handler, this collects immediately with f and flags the running
    /// coroutine to skip its own collection. Otherwise it starts the coroutine, which uses a
    /// multiplier of 1.
    /// </summary>
    public void CollectAllMatches(float f, bool autoPlaySound = true, bool isForceClear = false)
    {
        if (!LuaMods.currentlyInOnPuzzleCollecting)
        {
            StartCoroutine(CollectAllMatchesAfterFirstNotifyingLua(1.0f, false, autoPlaySound, isForceClear));
        }
        else
        {
            luaForcedCollectionWhileInCoroutine = true;
            CollectAllMatchesReal(f, -1, autoPlaySound);
        }
    }

    /// <summary>
    /// Unless justLanded is set, the coroutine never yields, so StartCoroutine runs it to the end
    /// in the same call. On a landing it waits one frame so Lua puzzle updates can arrive first.
    /// </summary>
    IEnumerator CollectAllMatchesAfterFirstNotifyingLua(float multiplier, bool justLanded = false, bool autoPlaySound = true, bool isForceClear = false)
    {
        if (collectorCoroutineRunning)
        {
            yield break;
        }
        collectorCoroutineRunning = true;
        luaForcedCollectionWhileInCoroutine = false;

        if (justLanded)
        {
            yield return null; // Necessary to prefetch lua puzzle updates
        }

        // The match count is taken before the broadcast; Lua listeners may collect or change the
        // grid during it.
        int n = MarkMatchedCells();


        // Skipped when already inside the Lua collecting handler, which avoids broadcasting back
        // into Lua.
        if (!LuaMods.currentlyInOnPuzzleCollecting)
            Messenger<bool>.Broadcast("PuzzleCollectingMatches", isForceClear);

        if (n > 0 && !luaForcedCollectionWhileInCoroutine)
        {
            CollectAllMatchesReal(multiplier, -1, autoPlaySound);
        }
        collectorCoroutineRunning = false;
    }

    public void LaunchFlyup(int row, int col, int type)
    {
        flyups.Launch(row, col, type, 0, 1);
    }

    /// <summary>
    /// matchCol -1 collects the whole grid, and a column index collects only that column. Each
    /// matched cell adds matchSize times a bonus, so a group of n scores about n squared. Outside
    /// puzzle mode the bonus is 2, so a group of 3 gives 3*3*2=18, then 54 after the factor of 3,
    /// before the multipliers. In puzzle mode the bonus is colorID+1, tripled for airborne elite
    /// cells.
    /// </summary>
    int CollectAllMatchesReal(float scoreMultiplier, int matchCol, bool mayPlayMatchSound = true)
    {
        float addon = 0;

        // Recounts from scratch over the whole grid; for a single column, the count is replaced by
        // that column's matched cells.
        int matchesToCollect = MarkMatchedCells();

        if (matchCol >= 0)
        {
            matchesToCollect = 0;
            for (int i = 0; i < height; i++)
            {
                if (cells[matchCol, i].isMatched)
                {
                    matchesToCollect++;
                }
            }
        }

        float elitebonus = 2f;

        // If any, collect now...
        if (matchesToCollect > 0)
        {
            // Calc add-on to spawn on the matched cell
            for (int i = 0; i < height; i++)
            {
                if (matchCol >= 0)
                {
                    if (cells[matchCol, i].isMatched)
                    {
                        if (isPuzzle)
                        {
                            elitebonus = cells[matchCol, i].isAirborneElite ? 3 : 1;
                            elitebonus = elitebonus * ((float)cells[matchCol, i].colorID+1f);
                        }
                        addon += cells[matchCol, i].matchSize * elitebonus;
                    }
                }
                else
                {
                    for (int j = 0; j < width; j++)
                    {
                        if (cells[j, i].isMatched)
                        {
                            if (isPuzzle)
                            {
                                elitebonus = cells[j, i].isAirborneElite ? 3 : 1;
                                elitebonus = elitebonus * ((float)cells[j, i].colorID + 1f);
                            }
                            addon += cells[j, i].matchSize * elitebonus;
                        }
                    }
                }
            }
        }

        addon *= 3f;

        addon *= scoreMultiplier;
        addon *= CharacterManager.Instance.matchCollectionPointsMultiplier;

        // The whole point total rides on the first flyup launched, and every later flyup carries
        // 0.
        bool addUp = false;

        if (matchesToCollect > 0)
        {
            for (int i = 0; i < height; i++)
            {
                if (matchCol >= 0)
                {
                    if (cells[matchCol, i].isMatched)
                    {
                        flyups.Launch(i, matchCol, cells[matchCol, i].colorID, (!addUp ? addon : 0), 1);
                        addUp = true;

                        cells[matchCol, i].colorID = -1; // Clear matched
                    }
                }
                else
                {
                    for (int j = 0; j < width; j++)
                    {
                        if (cells[j, i].isMatched)
                        {
                            flyups.Launch(i, j, cells[j, i].colorID, (!addUp ? addon : 0), 1);
                            addUp = true;

                            cells[j, i].colorID = -1; // Clear matched
                        }
                    }
                }
            }
        }

        if (matchesToCollect > 0)
        {
            Debug.Log("Puzzle: " + matchesToCollect + " matched blocks collected, " + addon + " points");
            if (mayPlayMatchSound)
            {
                // Reports the collected share of the grid, for example 6 of 21 cells gives about
                // 0.29.
                Messenger<float>.Broadcast(
                    "PuzzleMatchesCollected_PlayMatchSoundNow",
                    matchesToCollect / (float)(width * height),
                    MessengerMode.DONT_REQUIRE_LISTENER
                    );
            }
            Messenger<float>.Broadcast("PuzzleMatchesCollected", matchesToCollect / (float)(width * height),
                MessengerMode.DONT_REQUIRE_LISTENER);
        }

        MarkMatchedCells(); // now clear any leftover "IsMatched"

        // Broadcast even when nothing was collected; this component also hears it and resets
        // bestScoreMultiplierCollected to 1.
        Messenger.Broadcast("ClearScoreMultiplier");
        return matchesToCollect;
    }

    public float GetRowRingOffset(int row)
    {
        return puzzleRenderer.GetRowRingOffset(row);
    }

    private void OnPlayerFailedToJump()
    {
    }

    /// <summary>
    /// Sets isJumping so that Update skips timed collection until a landing or crash.
    /// </summary>
    private void OnPlayerJumped(float airSeconds)
    {
        int m = 0;

        Game.Instance.GetScoreMultiplierFromAirTime(airSeconds);

        isJumping = true;

        Messenger<int>.Broadcast("Jumped_NumMatchedCells", m);
    }

    void OnPlayerLandedFromDistance(int ringDistance, float airSeconds)
    {
        isJumping = false; // Accept matches now - after falling

        Game.Instance.GetScoreMultiplierFromAirTime(airSeconds);
        storedMultiplier = 0; // Reset since we're running the Landed multiplier now
        ResetMatchTimer();

        // Long jumps start the landing grace period, during which an overflowing AddBlock does not
        // force a collection.
        if (airSeconds >= 1.5f)
        {
            landingTime = Time.realtimeSinceStartup;
        }
   
        // Landing collections pass multiplier 0, so their flyups carry no points. With 1.8 s of
        // air, the grace period starts and the collection runs. With 2.5 s, the collection runs
        // only if clearGridOnLanding is set.
        if (CharacterManager.Instance.clearGridOnLanding || airSeconds < 2)
        {
            StartCoroutine(CollectAllMatchesAfterFirstNotifyingLua(0, true));
        }
    }

    /// <summary>
    /// A crash empties the whole grid and reports an overfill with column -1, meaning no specific
    /// column.
    /// </summary>
    void OnPlayerCrashLanded()
    {
        isJumping = false;

        ClearAllCells();
        Messenger<int>.Broadcast("PuzzleOverfill", -1);
    }

    public int GetNumPendingBlocks(int col)
    {
        return (incomingCounts[col]);
    }

    /// <summary>
    /// Height minus placed blocks minus reserved ones: with height 7, 4 blocks and 2 incoming, 1
    /// row is open.
    /// </summary>
    public int GetOpenRowCount(int col)
    {
        return (this.height - GetColCount(col) - incomingCounts[col]);
    }

    /// <summary>
    /// Reserves a slot and returns the row the block should end up in, capped at the top row. With
    /// 4 blocks and 1 pending, it returns row 5 and pending becomes 2.
    /// </summary>
    public int AddPlaceholderBlock(int col)
    {
        int row = Mathf.Min(this.height - 1, GetColCount(col) + incomingCounts[col]);

        incomingCounts[col]++;

        return row;
    }

    bool AreAnyMatchedCellsInColumn(int col)
    {
        for (int j = 0; j < height; j++)
        {
            if (cells[col, j].isMatched)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Forwards to AddBlock as a first attempt (isRetry false).
    /// </summary>
    public void AttemptAddBlock(int colorID, int col, bool isAirborneElite, bool preferAddAtTop = true)
    {
        AddBlock(colorID, col, false, preferAddAtTop);
    }

    /// <summary>
    /// Uses up one reservation from AddPlaceholderBlock, floored at 0. It then chooses a case by h,
    /// the topmost filled row plus one.
    /// </summary>
    void AddBlock(int colorID, int col, bool isRetry, bool bForceAddAtTop = true)
    {
        ResetMatchTimer();
        ResetBlockFallTimer();

        incomingCounts[col]--;
        if (incomingCounts[col] < 0)
            incomingCounts[col] = 0;

        // A column filled to its top row gets one lowering pass before h is judged.
        int h = GetColHeight(col);
        if (h == this.height)
        {
            LowerAllBlocksByOne();
            h = GetColHeight(col);
        }

        // When grey blocks are active, deleteall mode empties the grid. Other modes erase the top
        // cell if it is filled, or else put the stone there.
        if (colorID == CharacterManager.Instance.greyBlockType && 
            CharacterManager.Instance.greyBlockMode != CharacterManager.GREYBLOCKMODE.none &&
            CharacterManager.Instance.greyBlockMode != CharacterManager.GREYBLOCKMODE.stayingrid_permanent)
        {
            if (CharacterManager.Instance.greyBlockMode == CharacterManager.GREYBLOCKMODE.deleteall)
            {
                ClearAllCells();
            } 
            else
            {
                if (cells[col, height - 1].colorID >= 0)
                {
                    int ii = height-1;
                    if (ii >= height - 1)
                    {
                        ii = height - 1;
                    }
                    if (ii < 0)
                        ii = 0;
                    cells[col, ii].colorID = -1; // "place on invisible block", delete one
                }
                else
                {
                    cells[col, height - 1].colorID = CharacterManager.Instance.greyBlockType;
                }
            }
            // With -1 stored, later full-column grace checks on this column pass unless the grace
            // time exceeds realtimeSinceStartup plus 1.
            colFullTimes[col] = -1f;
        }
        else if (h < this.height-1)
        {
            if (bForceAddAtTop)
            {
                cells[col, this.height - 1].colorID = colorID;
            }
            else
            {
                cells[col, h].colorID = colorID;
            }
        }
        else if (h == this.height-1)
        {
            colFullTimes[col] = Time.realtimeSinceStartup;
            cells[col, h].colorID = colorID;
        }
        else
        {
            // Elite mode that clears only on jumps drops the column's bottom block, lowers
            // everything, and puts the new block at the top.
            if (isElite && eliteOnlyClearsOnJump)
            {
                cells[col, 0].colorID = -1;
                LowerAllBlocksByOne();
                cells[col, height - 1].colorID = colorID;
            }
            else
            {
                // On a first attempt, elite collects and lowers. Non-elite acts only after both
                // the landing and full-column grace periods have passed: it collects, lowers, then
                // retries once. Either way it returns before the final MarkMatchedCells and
                // BlockAddedToPuzzle broadcast.
                if (!isRetry)
                {
                    if (isElite)
                    {
                        CollectAllMatches();
                        LowerAllBlocksByOne();
                    }
                    else
                    {
                        if ((Time.realtimeSinceStartup - landingTime) >= CharacterManager.Instance.landing_CollectionGraceTime)
                        {
                            if ((Time.realtimeSinceStartup - colFullTimes[col]) >= CharacterManager.Instance.fullGrid_CollectionGraceTime)
                            {
                                if (CharacterManager.Instance.onOverflow_CollectOnlyOneColumn)
                                {
                                    CollectAllMatchesReal(1f, col);
                                }
                                else
                                {
                                    bool forceClear = true;
                                    CollectAllMatches(forceClear);
                                }
                                LowerAllBlocksByOne();
                                AddBlock(colorID, col, true, bForceAddAtTop);
                            }                           
                        }
                    }
                    return;
                }
                else
                {
                    Messenger<int>.Broadcast("PuzzleOverfill", col);
                    if (CharacterManager.Instance.onOverflow_CollectOnlyOneColumn)
                    {
                        CollectAllMatchesReal(1f, col);
                    }
                    else
                    {
                        bool forceClear = true;
                        CollectAllMatches(forceClear);
                    }
                    h = GetColCount(col);
                    if (h == this.height)
                    {
                        DoOverfillClear(col);
                    }
                }
            }
        }

        MarkMatchedCells();

        Messenger.Broadcast("BlockAddedToPuzzle", MessengerMode.DONT_REQUIRE_LISTENER);
    }

    int GetColMatchesCount(int col)
    {
        int n = 0;

        for (int i = 0; i < height; i++)
        {
            if (cells[col, i].isMatched)
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Counts filled cells anywhere in the column, grey stones included, ignoring gaps.
    /// </summary>
    int GetColCount(int col)
    {
        int n = 0;
        for (int i = 0; i < height; i++)
        {
            if (cells[col, i].colorID >= 0)
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Topmost filled row plus one, so gaps count: with rows 0 and 4 filled it returns 5, and for
    /// an empty column 0.
    /// </summary>
    int GetColHeight(int col)
    {
        int h = height;
        int i = height - 1;
        while (i >= 0 && cells[col, i].colorID < 0)
        {
            h--;
            i--;
        }
        return h;
    }

    /// <summary>
    /// Finds which columns the current touched group spans and copies that set into each touched
    /// cell. A group in columns 0 and 1 of 3 gives each of its cells [true, true, false].
    /// </summary>
    public void MarkColsTouchedForEachTouchedCell()
    {
        if (colsTouched == null)
            colsTouched = new bool[width];
        for (int i = 0; i < width; i++)
        {
            colsTouched[i] = false;
        }

        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                if (cells[i, j].isTouched)
                {
                    colsTouched[i] = true;
                }
            }
        }

        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                if (cells[i, j].isTouched)
                {
                    for (int q = 0; q < width; q++)
                    {
                        cells[i, j].colsTouched[q] = colsTouched[q];
                    }
                }
            }
        }
    }

    public void MarkMatchSizeForEachTouchedCell(int matchSize)
    {
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                if (cells[i, j].isTouched)
                {
                    cells[i, j].matchSize = matchSize;
                }
            }
        }
    }

    /// <summary>
    /// A full rescan: old marks are dropped and every non-grey block not yet in a group starts a
    /// flood fill. The group counts when its size reaches the minimum for its color, where
    /// minMatchSizes overrides minMatchSize for color IDs inside that array.
    /// </summary>
    public int MarkMatchedCells()
    {
        ClearMatchedMarkers();

        _numMatchedCells = 0;
        _numFilledCells = 0;

        // Mark all matched cells
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                int colorId = this.cells[i, j].colorID;

                int minMatchSize = CharacterManager.Instance.minMatchSize;
                if (colorId >= 0)
                {
                    int[] minMatchSizes = CharacterManager.Instance.minMatchSizes;
                    if (minMatchSizes != null && colorId < minMatchSizes.Length)
                    {
                        minMatchSize = minMatchSizes[colorId];
                    } 
                }

                if (this.cells[i, j].colorID >= 0 && this.cells[i, j].colorID != CharacterManager.Instance.greyBlockType)
                {
                    _numFilledCells++;

                    // Cleared before each flood fill so that the count covers only this group.
                    ClearTouchedMarkers();

                    // Skipping cells already marked matched keeps each group from being counted
                    // more than once.
                    if (!cells[i, j].isMatched
                        && (CharacterManager.Instance.colorCount > 4 ||
                            cells[i, j].colorID != CharacterManager.Instance.greyBlockType)) // No matching with colorless cells if there are a six-pack
                    {
                        TouchMatchingNeighbors(i, j);
                        int c = CountTouchedMarkers();
                        // With a minimum of 3, a pair of red blocks is discarded, while a group of
                        // 4 adds 4 to the total and gives each of its cells matchSize 4.
                        if (c >= minMatchSize)
                        {
                            _numMatchedCells += c;
                            MarkColsTouchedForEachTouchedCell();
                            MarkMatchSizeForEachTouchedCell(c);
                            ConvertTouchedMarkersToMatchedMarkers();
                        }
                        else
                        {
                            ClearTouchedMarkers();
                        }
                    }
                }
            }
        }

        return _numMatchedCells;
    }

    /// <summary>
    /// A recursive depth-first fill over the four orthogonal neighbors with the same colorID;
    /// isTouched stops revisits, and recursion can go as deep as the group size.
    /// </summary>
    void TouchMatchingNeighbors(int x, int y)
    {
        cells[x, y].isTouched = true;

        int xx = 0, yy = 0;

        for (int i = 0; i < 4; i++)
        {
            switch (i)
            {
                case 0: xx = x - 1; yy = y; break;
                case 1: xx = x + 1; yy = y; break;
                case 2: xx = x; yy = y - 1; break;
                case 3: xx = x; yy = y + 1; break;
            }

            if (xx >= 0 && yy >= 0 && xx < width && yy < height)
            {
                if (cells[xx, yy].colorID == cells[x, y].colorID)
                {
                    if (!cells[xx, yy].isTouched)
                    {
                        TouchMatchingNeighbors(xx, yy);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resets isMatched, matchSize and colsTouched on every cell; touched flags are left alone
    /// here.
    /// </summary>
    void ClearMatchedMarkers()
    {
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                cells[i,j].isMatched = false;
                cells[i,j].matchSize = 0;
                for (int q = 0; q < width; q++)
                {
                    cells[i,j].colsTouched[q] = false;
                }
            }
        }
    }

    void ClearTouchedMarkers()
    {
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                cells[i,j].isTouched = false;
            }
        }
    }

    int CountTouchedMarkers()
    {
        int c = 0;

        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                if (cells[i, j].isTouched)
                {
                    c++;
                }
            }
        }

        return c;
    }

    /// <summary>
    /// Leaves no touched cells behind, so the next flood fill starts clean.
    /// </summary>
    void ConvertTouchedMarkersToMatchedMarkers()
    {
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                if (cells[i,j].isTouched)
                {
                    cells[i,j].isTouched = false;
                    cells[i,j].isMatched = true;
                }
            }
        }
    }

    /// <summary>
    /// Empties the whole grid unless CharacterManager's preventAutomaticOverfillClear is set.
    /// </summary>
    void DoOverfillClear(int col)
    {
        if (!CharacterManager.Instance.preventAutomaticOverfillClear)
        {
            ClearAllCells();
        }
    }

    // Clear everything in a single column
    void ClearCol(int col)
    {
        for (int j = 0; j < height; j++)
        {
            cells[col, j].colorID = -1;
        }
    }

    /// <summary>
    /// Only colorID is reset; the matched flags stay until the next MarkMatchedCells.
    /// </summary>
    void ClearAllCells()
    {
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                cells[i, j].colorID = -1;
            }
        }
    }
}
