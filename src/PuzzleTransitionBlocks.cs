/*
 * Animates blocks flying from a track lane into a puzzle column over a flight time, then hands
 * each one to the puzzle. A launch reserves a landing row with AddPlaceholderBlock and records the
 * flight in a fixed ring of slots. Update advances each flight, draws it along the highway from
 * the playhead to its destination row, and calls AttemptAddBlock when it arrives. The component
 * disables itself while nothing is in flight, and launching enables it again. The mesh, material
 * and property-block setters must be called before the first draw.
 */
using UnityEngine;

public class PuzzleTransitionBlocks : MonoBehaviour
{
    public float lifespan = 0.15f;

    public Puzzle puzzle;

    public int renderLayer;

    public Surfer surfer;

    public TrafficManager trafficManager;

    private Loader.MeshPointer mesh;
    private Material material;

    /// <summary>
    /// Size of the slot ring. A 25th launch reuses slot 0 even if that flight is still active, and
    /// the old flight is then dropped without being added to the puzzle.
    /// </summary>
    private int maxCount = 24;

    /// <summary>
    /// type below 100 is a colour or grey block; 100 and above is a powerup, whose mesh, material
    /// and prefab are looked up once from powerupName during drawing.
    /// </summary>
    private struct Block
    {
        public bool isActive;
        public int type;
        public float lifespan;
        public float age;
        public Vector3 startOffset;
        public float startRingOffset;
        public int endPuzzleRow;
        public int endPuzzleCol;
        public float startStrafe;
        public bool isAirborneElite;
        public bool addAtTop;
        public bool shrinkDown;
        public string powerupName; // POWERUPS
        public Mesh mesh; // POWERUP MORPHS
        public Material material; // POWERUP MORPHS
        public TrafficManager.TrafficBlockPrefab prefab; // MORPH BLOCK
    }
    private Block[] blocks;
    private int currentBlock;

    private MaterialPropertyBlock[] materialProperties;
    private bool isElite;
    private Loader.MeshPointer spikeMesh;
    private Material spikeMaterial;

    /// <summary>
    /// The blocks array is allocated here, so Launch needs Start to have run first.
    /// </summary>
    void Start()
    {
        enabled = false;
        blocks = new Block[maxCount];
    }

    public void SetMesh(Loader.MeshPointer newMesh)
    {
        mesh = newMesh;
    }

    public void SetMaterial(Material newMaterial)
    {
        material = newMaterial;
    }

    /// <summary>
    /// Indexed by block type when drawing colour blocks, so it needs an entry for every colour type
    /// that is launched.
    /// </summary>
    public void SetMaterialPropertyBlockArray(MaterialPropertyBlock[] propArray)
    {
        materialProperties = propArray;
    }

    public void SetSpikeMesh(Loader.MeshPointer m)
    {
        spikeMesh = m;
    }

    public void SetSpikeMaterial(Material m)
    {
        spikeMaterial = m;
    }

    /// <summary>
    /// This shorter overload always lands the block at the top row.
    /// </summary>
    public void Launch(int type, int lane, int destinationLane, float ringPosOffset, Vector3 offset, bool isAirborneElite)
    {
        Launch(type, lane, destinationLane, ringPosOffset, offset, isAirborneElite, true);
    }

    public void Launch(int type, int lane, int destinationLane, float ringPosOffset, Vector3 offset, bool isAirborneElite,
                        bool addAtTop, float? flightTime = null, string powerupName = null, bool shrinkDown = true)
    {
        float startStrafe = Game.Instance.GetStrafeFromLane(lane);
        // A lane with no valid column gives a negative value, which is clamped to column 0.
        int destCol = Mathf.Max(0, Game.Instance.GetPuzzleColumnFromLane(destinationLane));

        LaunchAtStrafe(type, startStrafe, destCol, ringPosOffset, offset, isAirborneElite, addAtTop, flightTime, powerupName, shrinkDown);
    }

    public void LaunchAtStrafe(int type, float startStrafe, int destCol, float ringPosOffset, Vector3 offset, bool isAirborneElite,
                                bool addAtTop, float? flightTime = null, string powerupName = null, bool shrinkDown = true)
    {
        // Clamps into the puzzle. With width 6, a destCol of 9 becomes 5 and -2 becomes 0.
        destCol = Mathf.Min(Puzzle.instance.width - 1, Mathf.Max(0, destCol));

        // The league is cached at every launch and read by Update for the jump-height rule.
        isElite = (Game.Instance.GetLeague() == Game.Leagues.Elite);

        enabled = true;

        blocks[currentBlock].isActive = true;
        blocks[currentBlock].lifespan = flightTime.HasValue ? flightTime.Value : CharacterManager.Instance.transitionBlockFlightTime;
        blocks[currentBlock].age = 0;
        blocks[currentBlock].type = type;
        blocks[currentBlock].startOffset = offset;
        blocks[currentBlock].startRingOffset = ringPosOffset;
        blocks[currentBlock].endPuzzleCol = destCol;
        blocks[currentBlock].startStrafe = startStrafe;
        blocks[currentBlock].isAirborneElite = isAirborneElite;
        blocks[currentBlock].addAtTop = addAtTop;
        blocks[currentBlock].powerupName = powerupName;
        blocks[currentBlock].mesh = null;
        blocks[currentBlock].material = null;
        blocks[currentBlock].prefab = null;
        blocks[currentBlock].shrinkDown = shrinkDown;

        // Find a spot in the puzzle for this guy to land once he completes.
        int endPuzzleRow = puzzle.AddPlaceholderBlock(destCol);

        // A placeholder is reserved in every case, but top-row and grey blocks then replace their
        // landing row with the top row.
        if (addAtTop || type == CharacterManager.Instance.greyBlockType)
            endPuzzleRow = puzzle.height - 1;

        blocks[currentBlock].endPuzzleRow = endPuzzleRow;


        // Moves on to the next slot in the ring.
        currentBlock++;
        if (currentBlock >= maxCount)
        {
            currentBlock = 0;
        }
    }

    /// <summary>
    /// Delivers every active flight at once, in slot order rather than launch order.
    /// </summary>
    public void LandAllTransitionBlocksNow()
    {
        for (int i = 0; i < maxCount; i++)
        {
            if (blocks[i].isActive)
            {
                blocks[i].age = blocks[i].lifespan;
                puzzle.AttemptAddBlock(blocks[i].type, blocks[i].endPuzzleCol, blocks[i].isAirborneElite, blocks[i].addAtTop);
                blocks[i].isActive = false;
            }
        }
    }

    private void Update()
    {
        int activeBlocks = 0;
        // Read once, so every block this frame is positioned against the same playhead.
        float playheadRingPosition = SongSync.Playhead.ringPos;
        SongSync.HighwayPosition hwyPosition = new SongSync.HighwayPosition();

        for (int i = 0; i < maxCount; i++)
        {
            if (!blocks[i].isActive)
            {
                continue;
            }
            blocks[i].age += Time.deltaTime;
            // A finished flight is delivered and freed, and it is not drawn on that frame.
            if (blocks[i].age >= blocks[i].lifespan)
            {
                puzzle.AttemptAddBlock(blocks[i].type, blocks[i].endPuzzleCol, blocks[i].isAirborneElite, blocks[i].addAtTop);
                blocks[i].isActive = false;
                continue;
            }
            activeBlocks++;

            float age = blocks[i].age / blocks[i].lifespan;

            float startRowPosition = 0;
            float destRowPosition = puzzle.GetRowRingOffset(blocks[i].endPuzzleRow);
            // The ring position eases from the playhead to the playhead plus the destination row's
            // offset, so the target moves with the song. The easing covers most of the distance
            // early in the flight.
            float currentRowPosition = playheadRingPosition + Ease.easeOutExpo(startRowPosition, destRowPosition, age);

            float startStrafe = blocks[i].startStrafe;
            float destStrafe = Game.Instance.GetStrafeFromPuzzleColumn(blocks[i].endPuzzleCol);
            // Sideways position eases the same way from the launch strafe to the strafe of the
            // destination column.
            Vector3 offset = new Vector3(Ease.easeOutExpo(startStrafe, destStrafe, age), 0, 0);

            hwyPosition.Init(currentRowPosition);
            TrackServer.Node node = Highway.Instance.GetInterpolatedNode(hwyPosition);
            // Turns the sideways offset into the highway node's frame before adding it to the node
            // position.
            offset = node.rot * offset;
            node.pos += offset;

            Vector3 blockBlockScale = Vector3.one;

            // Flattens the block over the flight. At three quarters of the flight its y scale is
            // 0.25.
            if (blocks[i].shrinkDown == true)
                blockBlockScale = new Vector3(1, 1 - age, 1);

            // Replaces y with the jump height interpolated between the two whole ring positions
            // around the block. Heights 2 and 4 at position 12.3 give 2 + 0.3 × 2 = 2.6. This
            // happens only when both samples are above cons.
            if (surfer.isJumping && isElite)
            {
                const float cons = -9999911f;
                float jump = surfer.GetJumpHeight((int)currentRowPosition);
                float jump2 = surfer.GetJumpHeight((int)(currentRowPosition + 1));
                if (jump > cons && jump2 > cons)
                    node.pos.y = jump + ((currentRowPosition - Mathf.Floor(currentRowPosition)) * (jump2 - jump));
            }
            if (blocks[i].type < 100)
            {
                // Grey blocks draw as spikes and other colours use their property block; a traffic
                // prefab is used whenever one is set, and the raw mesh otherwise.
                if (blocks[i].type == CharacterManager.Instance.greyBlockType)
                {
                    if (trafficManager.spikeBlockPrefab != null)
                    {
                        TrafficManager.RenderPrefab(trafficManager.spikeBlockPrefab, node.pos, node.rot, blockBlockScale, null);
                    }
                    else
                    {
                        Graphics.DrawMesh(spikeMesh.mesh, Matrix4x4.TRS(node.pos, node.rot, blockBlockScale), spikeMaterial, renderLayer);
                    }
                }
                else
                {
                    if (trafficManager.colorBlockPrefab != null)
                    {
                        TrafficManager.RenderPrefab(trafficManager.colorBlockPrefab, node.pos, node.rot, blockBlockScale, materialProperties[blocks[i].type]);
                    }
                    else
                    {
                        Graphics.DrawMesh(mesh.mesh, Matrix4x4.TRS(node.pos, node.rot, blockBlockScale), material, renderLayer, null, 0, materialProperties[blocks[i].type]);
                    }
                }
            }
            else
            {
                // POWERUP:
                if (blocks[i].powerupName != null && blocks[i].mesh == null && blocks[i].prefab == null)
                {
                    var powerup = trafficManager.GetPowerup(blocks[i].powerupName);
                    if (powerup != null)
                    {
                        blocks[i].mesh = powerup.Value.mp.mesh;
                        blocks[i].material = powerup.Value.material;
                        blocks[i].prefab = powerup.Value.prefab;
                    }
                }
                if (blocks[i].mesh != null && blocks[i].material != null)
                {
                    Mesh m = blocks[i].mesh;
                    Material mat = blocks[i].material;
                    Graphics.DrawMesh(m != null ? m : mesh.mesh, Matrix4x4.TRS(node.pos, node.rot, blockBlockScale), mat != null ? mat : material, renderLayer);
                }
                else if (blocks[i].prefab != null)
                {
                    TrafficManager.RenderPrefab(blocks[i].prefab, node.pos, node.rot, blockBlockScale, null);
                }
            }
        }

        // Launch sets enabled again for the next flight.
        if (activeBlocks < 1)
            enabled = false;
    }
}
