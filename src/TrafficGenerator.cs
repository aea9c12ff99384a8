/*
 * Turns the rings that carry a block into Block structs, each with a lane and a colour or grey
 * type. Build sorts blocks by strength to choose grey blocks and split the rest into colour
 * series, weakest getting the lowest type. It then restores ring order through origOrder and may
 * pass the array through MakeTrafficEasier2 and split chains into one block per node. The private
 * helpers take and return block lists or arrays, filtering, thinning, inserting, re-laning or
 * duplicating entries. Build and the easing methods reseed UnityEngine.Random from a count.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Object = UnityEngine.Object;

public static class TrafficGenerator
{
    /// <summary>
    /// Returns the last ring at or before secs, assuming seconds rise along the array: the first
    /// ring later than secs ends the scan and its predecessor is returned. With seconds 0, 0.5 and
    /// 1.0 and secs 0.7 the result is 1. If no ring is later, the last index is returned; Max keeps
    /// the result at 0 or above.
    /// </summary>
    private static int GetRingIndexFromSeconds(TrackServer.Node[] rings, float secs, int startIndex)
    {
        for (int i = startIndex; i < rings.Length; i++)
        {
            if (rings[i].seconds > secs)
            {
                return Mathf.Max(0, i - 1);
            }
        }
        return Mathf.Max(0, rings.Length - 1);
    }

    /// <summary>
    /// Integer Random.Range excludes the upper bound, so the tricky result is a colour index from 0
    /// to colorCount - 1; with fewer than two colours the track colour type is used. The non-tricky
    /// path returns type 3.
    /// </summary>
    public static int GetRandomNonStoneColor(bool bTricky)
    {
        if (bTricky)
        {
            if (CharacterManager.Instance.colorCount < 2)
                return CharacterManager.Instance.trackColorBlockType;
            return UnityEngine.Random.Range(0, CharacterManager.Instance.colorCount);
        }
        return 3;
    }
    /// <summary>
    /// Pairs the value passed as nodesToImpact, stored as nti, with an offset vector.
    /// </summary>
    public struct BlockTimeToImpactSetting
    {
        public float nti;
        public Vector3 offset;
        public BlockTimeToImpactSetting(float nodesToImpact, Vector3 offsettti)
        {
            nti = nodesToImpact;
            offset = offsettti;
        }
    }

    public enum SpecialBlockType
    {
        None,
        MultiplierBuff,
        GridFiller
    }

    /// <summary>
    /// Value type: list entries must be read, changed and written back whole, as the passes below
    /// do.
    /// </summary>
    public struct Block
    {
        /// <summary>
        /// impactNode is a ring index; chainStart and chainEnd bound a ring range, and a span of
        /// zero or less lets a block be greyed even when railed blocks may not be.
        /// </summary>
        public int impactNode;
        public int chainStart;
        public int chainEnd;
        public int iType;
        public int iLane;
        public float strafe;
        public float fStrength;
        /// <summary>
        /// origOrder records position in ring order so a list sorted by strength can be sorted
        /// back.
        /// </summary>
        public int origOrder;
        public bool bMainHit;
        public SpecialBlockType special;
        public bool useOffsetVector;
        public Vector3 offsetVector;
        public string powerupName;
        public bool useIndividualCompression;
        public float compression;

        public BlockTimeToImpactSetting[] ttis;

        public BlockTimeToImpactSetting[] trackedScales;
    }

    /// <summary>
    /// Returns blocks in ring order. A greyPercent above 0.999 greys every eligible block, and one
    /// below 0.001 greys none.
    /// </summary>
    public static Block[] Build(TrackServer.Node[] rings)
    {
        bool bUseSpiral;
        bUseSpiral = Game.Instance.mode == Game.Modes.Gameplay || Game.Instance.mode == Game.Modes.Visualizer;

        int numPlayers = Game.Instance.playerCount;
        Game.Modes mode = Game.Instance.mode;

        bool bAllowRailedBlocksToGrey = CharacterManager.Instance.allowRailedBlocksToGrey;


        bool bJustAFlatTrack = false;
        bool forceYou = false;
        Game.Leagues league;
        league = Game.Instance.GetLeague();
        // Seeding from the ring count ties the lane rolls below to the track length.
        UnityEngine.Random.seed = (int)rings.Length;
        List<Block> list = new List<Block>();
        // block is reused, and being a struct each Add stores a copy; iType stays 0 until later
        // passes set it.
        Block block = default(Block);
        int order = 0;
        int blockCount;
        bool randomGreyDistribution;
        int i;
        for (i = 0; i < rings.Length; i++)
        {
            if (rings[i].hasBlock)
            {
                block.chainEnd = rings[i].trafficChainEnd;
                block.chainStart = rings[i].trafficChainStart;
                block.fStrength = rings[i].trafficStrength;
                // Lane is -1, 0 or 1, since the integer upper bound is exclusive.
                block.iLane = UnityEngine.Random.Range(-1, 2);
                block.strafe = Game.Instance.GetStrafeFromLane(block.iLane);
                block.impactNode = i;
                block.origOrder = order++;
                list.Add(block);
            }
        }

        blockCount = list.Count;
        randomGreyDistribution = CharacterManager.Instance.greyRandomDistribution;
        if (CharacterManager.Instance.greyPercent > 0.999f)
        {
            bJustAFlatTrack = true;
        }
        if (CharacterManager.Instance.greyPercent < 0.001f)
        {
            forceYou = true;
        }

        Block[] result;
        float greyThreshold = 0f;
        if (blockCount > 0)
        {
            // Ascending strength: weakest first.
            list.Sort((Block p1, Block p2) => p1.fStrength.CompareTo(p2.fStrength));
            // Example: 20 blocks at greyPercent 0.25 give index 5, so the threshold is the
            // sixth-weakest strength, and ties at that strength are greyed too. The Min keeps the
            // index inside the list when greyPercent reaches 1.
            float thresholdIndex = Mathf.Min((float)(list.Count - 1), CharacterManager.Instance.greyPercent * (float)blockCount);
            thresholdIndex = Mathf.Max(0f, thresholdIndex);
            greyThreshold = list[(int)thresholdIndex].fStrength;
            if(forceYou)
            {
                Debug.Log("setting up traffic with no grey");
                thresholdIndex = 0f;
            }
            // lastGreyIndex is the highest sorted index made grey; colour series start after it.
            int lastGreyIndex = 0;

            if(!forceYou && !randomGreyDistribution)
            {
                for (i = 0; i < list.Count; i++)
                {
                    bool makeGrey = false;
                    if (list[i].fStrength <= greyThreshold || bJustAFlatTrack)
                    {
                        makeGrey = true;
                    }

                    if (makeGrey)
                    {
                        // Blocks with a chain span are greyed only when railed blocks may grey;
                        // otherwise they get a random colour.
                        if (bAllowRailedBlocksToGrey || list[i].chainEnd - list[i].chainStart <= 0)
                        {
                            Block greyBlock = list[i];
                            greyBlock.iType = CharacterManager.Instance.greyBlockType;
                            list[i] = greyBlock;
                            if (i > lastGreyIndex)
                            {
                                lastGreyIndex = i;
                            }
                        }
                        else
                        {
                            Block colorBlock = list[i];
                            colorBlock.iType = GetRandomNonStoneColor(true);
                            list[i] = colorBlock;
                        }
                    }
                }
            }

            // With one colour, every block from lastGreyIndex to the end gets the track colour
            // type.
            if (CharacterManager.Instance.colorCount == 1)
            {
                for (int j = lastGreyIndex; j < blockCount; j++)
                {
                    block = list[j];
                    block.iType = CharacterManager.Instance.trackColorBlockType;
                    list[j] = block;
                }
            }
            else
            {
                // Splits the blocks after the grey ones into colorCount consecutive series, one
                // per colour index.
                int seriesEnd = lastGreyIndex;
                int remaining = blockCount - seriesEnd;
                int[] seriesEnds = new int[CharacterManager.Instance.colorCount];
                for (int j = 0; j < CharacterManager.Instance.colorCount; j++)
                {
                    // Default shares: two colours give 0.75 and 0.25, three give about 0.556,
                    // 0.333 and 0.111, each set summing to 1. Four and five colours use fixed
                    // tables instead.
                    float share = 1 / (float)CharacterManager.Instance.colorCount;
                    float start = share * j;
                    float end = share * (j + 1);
                    float rest = 1f - end;
                    float extra = Mathf.Max(0f, rest * share);
                    float fraction = (1f - start) * share + extra;
                    if(CharacterManager.Instance.colorCount == 4)
                    {
                        switch(j)
                        {
                            case 0: fraction = .4f; break;
                            case 1: fraction = .3f; break;
                            case 2: fraction = .2f; break;
                            case 3: fraction = .1f; break;
                        }
                    }
                    else if(CharacterManager.Instance.colorCount == 5)
                    {
                        switch(j)
                        {
                            case 0: fraction = .3f; break;
                            case 1: fraction = .25f; break;
                            case 2: fraction = .2f; break;
                            case 3: fraction = .15f; break;
                            case 4: fraction = .1f; break;
                        }
                    }


                    // Ends are cumulative and truncated: with lastGreyIndex 10, 110 blocks and two
                    // colours, remaining is 100 and the ends are 85 and 110.
                    seriesEnds[j] = seriesEnd + (int)((float)fraction * remaining);
                    seriesEnd = seriesEnds[j];
                }

                int seriesIndex = 0;
                // In that example blocks 11..84 get type 0 and 85..109 get type 1. The Min holds
                // the index on the last series for blocks past a truncated end.
                for (int blockIndex = lastGreyIndex + 1; blockIndex < blockCount; blockIndex++)
                {
                    block = list[blockIndex];
                    if (blockIndex >= seriesEnds[seriesIndex])
                    {
                        seriesIndex = Mathf.Min(seriesEnds.Length - 1, seriesIndex + 1);
                    }
                    block.iType = seriesIndex;
                    list[blockIndex] = block;
                }
            }

            // Runs after colouring and overwrites chosen colours. Example: 40 blocks at 0.25 aim
            // for 10 grey blocks within at most 100 draws; draws landing on grey or ineligible
            // blocks are spent, so fewer may result.
            if (randomGreyDistribution && !forceYou)
            {
                int greyCount = (int)((float)list.Count * CharacterManager.Instance.greyPercent);
                int greyed = 0;

                for (int attempts = 0; greyed < greyCount && attempts < greyCount * 10; attempts++)
                {
                    int index = UnityEngine.Random.Range(0, list.Count);
                    if ((bAllowRailedBlocksToGrey || list[index].chainEnd - list[index].chainStart <= 0) && list[index].iType != CharacterManager.Instance.greyBlockType)
                    {
                        Block randomGreyBlock = list[index];
                        randomGreyBlock.iType = CharacterManager.Instance.greyBlockType;
                        list[index] = randomGreyBlock;
                        greyed++;
                    }
                }
            }

            // Back to ring order.
            list.Sort((Block p1, Block p2) => p1.origOrder.CompareTo(p2.origOrder));
        }

        result = list.ToArray();

        // Easing works on the ring-ordered array, before any caterpillar split.
        if (CharacterManager.Instance.forceEasyTraffic || Game.Instance.GetLeague() == Game.Leagues.Casual)
        {
            result = MakeTrafficEasier2(result, rings);
        }

        // Replaces each block with one copy per node from chainStart to chainEnd, each with a
        // one-node chain and impactNode on that node; a chain of 10..12 yields three blocks.
        if (CharacterManager.Instance.caterpillars)
        {
            list.Clear();
            for (i = 0; i < result.Length; i++)
            {
                block = result[i];
                int impactNode = block.chainStart;
                int chainEnd = block.chainEnd;

                for (int node = impactNode; node <= chainEnd; node++)
                {
                    block.chainStart = node;
                    block.chainEnd = node;
                    block.impactNode = node;
                    list.Add(block);
                }
            }
            result = list.ToArray();
        }

        return result;
    }

    /// <summary>
    /// Sorts the list in place by strength, keeps the strongest fraction and returns them in their
    /// previous order. origOrder is overwritten with list position first, so afterwards it means
    /// position in this list. Example: 10 blocks at 0.5 keep the five strongest.
    /// </summary>
    private static List<Block> ThinAntiTrafficList(List<Block> antiTrafficList, float percentageOfSpikesToUse)
    {
        for (int i = 0; i < antiTrafficList.Count; i++)
        {
            Block bl = antiTrafficList[i];
            bl.origOrder = i;
            antiTrafficList[i] = bl;
        }
        antiTrafficList.Sort((Block p1, Block p2) => p1.fStrength.CompareTo(p2.fStrength));

        int beginChopIndex = (int)(antiTrafficList.Count * (1f - percentageOfSpikesToUse));
        int count = antiTrafficList.Count - beginChopIndex;
        antiTrafficList = antiTrafficList.GetRange(beginChopIndex, count);

        antiTrafficList.Sort((Block p1, Block p2) => p1.origOrder.CompareTo(p2.origOrder));
        return antiTrafficList;
    }

    /// <summary>
    /// Each kept block becomes type 5 with a random lane and is inserted before the first block
    /// with a later impact node, or appended. Blocks on the same node go after existing ones, so a
    /// list ordered by impactNode stays ordered. trafficList is changed in place and also returned.
    /// </summary>
    private static List<Block> InsertAntiTrafficAsSpikes(List<Block> trafficList, List<Block> antiTrafficList, float percentageOfSpikesToUse)
    {
        List<Block> trimmedAT = ThinAntiTrafficList(antiTrafficList, percentageOfSpikesToUse);

        Block bl2 = new Block();
        for (int i = 0; i < trimmedAT.Count; i++)
        {
            bl2 = trimmedAT[i];
            bl2.iLane = UnityEngine.Random.Range(-1, 2);
            bl2.iType = 5;

            for (int j = 0; j <= trafficList.Count; j++)
            {
                if (j == trafficList.Count || trafficList[j].impactNode > bl2.impactNode)
                {
                    trafficList.Insert(j, bl2);
                    break;
                }
            }
        }
        return trafficList;
    }

    /// <summary>
    /// Checks only the first jump in array order whose ring lies after ring, so bestJumps must be
    /// ordered by ring. The window is the air time capped at 10 seconds: a jump at 20.0 s with 3 s
    /// of air marks a ring at 18.5 s but not one at 16 s. Rings at or after the last jump are
    /// outside.
    /// </summary>
    private static bool IsInPreJumpArea(int ring, FlightPlanPrescanner.JUMPNODE[] bestJumps, TrackServer.Node[] rings)
    {
        for (int i = 0; i < bestJumps.Length; i++)
        {
            if (ring < bestJumps[i].highwayRing)
            {
                float limit = Mathf.Min(10f, bestJumps[i].airDuration);
                if (rings[bestJumps[i].highwayRing].seconds - rings[ring].seconds <= limit)
                    return true;
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps blocks whose impact ring lies outside the pre-jump window, returning a new array.
    /// </summary>
    private static Block[] RemovePreJumpBlocks(FlightPlanPrescanner.JUMPNODE[] bestJumps, Block[] normalTraffic, TrackServer.Node[] rings)
    {
        List<Block> nonJsmartFound = new List<Block>();
        for (int i = 0; i < normalTraffic.Length; i++)
        {
            if (!IsInPreJumpArea(normalTraffic[i].impactNode, bestJumps, rings))
            {
                nonJsmartFound.Add(normalTraffic[i]);
            }
        }
        return nonJsmartFound.ToArray();
    }

    

    /// <summary>
    /// Overwrites strafe in place with a float from -1 to 1 and returns the same array.
    /// </summary>
    private static Block[] AddRandomNormalizedStrafes(Block[] normalTraffic)
    {
        for (int i = 0; i < normalTraffic.Length; i++)
        {
            normalTraffic[i].strafe = UnityEngine.Random.Range(-1f, 1f);
        }
        return normalTraffic;
    }

    /// <summary>
    /// Drops only type-5 blocks whose chain spans four rings or fewer; every other block is kept.
    /// </summary>
    private static Block[] RemoveWeakBlocks(Block[] normalTraffic)
    {
        List<Block> nonJsmartFound = new List<Block>();
        for (int i = 0; i < normalTraffic.Length; i++)
        {
            if (normalTraffic[i].chainEnd - normalTraffic[i].chainStart > 4 || normalTraffic[i].iType != 5)
            {
                nonJsmartFound.Add(normalTraffic[i]);
            }
        }
        return nonJsmartFound.ToArray();
    }

    /// <summary>
    /// Like the caterpillar split in Build, but the copy on the block's own impact node is flagged
    /// bMainHit: a chain 10..12 hitting 11 yields three blocks, only the one at 11 flagged.
    /// </summary>
    private static Block[] TurnChainspansToCaterpillars(Block[] normalTraffic)
    {
        List<Block> found = new List<Block>();
        for (int i = 0; i < normalTraffic.Length; i++)
        {
            int impactNode = normalTraffic[i].impactNode;
            for (int j = normalTraffic[i].chainStart; j <= normalTraffic[i].chainEnd; j++)
            {
                Block bl = normalTraffic[i];
                bl.chainStart = j;
                bl.chainEnd = j;
                bl.impactNode = j;
                if (j == impactNode)
                {
                    bl.bMainHit = true;
                }
                else
                {
                    bl.bMainHit = false;
                }
                found.Add(bl);
            }
        }
        return found.ToArray();
    }

    /// <summary>
    /// Each block becomes an adjacent pair, the first with lane + 8 and the second with its
    /// negation, so lane -1 gives 7 and -7 and lane 1 gives 9 and -9.
    /// </summary>
    private static Block[] DoubleTrafficForTwoLaneSets(Block[] normalTraffic)
    {
        Block[] found2 = new Block[normalTraffic.Length * 2];
        for (int i = 0; i < normalTraffic.Length; i++)
        {
            int d = i * 2;
            found2[d] = normalTraffic[i];
            found2[d + 1] = normalTraffic[i];
            found2[d].iLane = normalTraffic[i].iLane + 8;
            found2[d + 1].iLane = -found2[d].iLane;
        }
        return found2;
    }

    /// <summary>
    /// For each block i, adjusts the lanes of up to ten following blocks j that land within 0.125
    /// s; i itself is not changed while it is the reference, though earlier passes may have moved
    /// it. Reseeding from the block count makes the rolls depend on that count.
    /// </summary>
    private static Block[] MakeTrafficEasier2(Block[] traffic, TrackServer.Node[] rings)
    {
        UnityEngine.Random.seed = (int)traffic.Length;

        float sameLaneTimeDiff = 0.125f;
        float requiredLaneChangeTimeDiff = 0.125f;

        for (int i = 0; i < traffic.Length - 1; i++)
        {
            float baseSec = rings[traffic[i].impactNode].seconds;
            for (int j = i + 1; j < Mathf.Min(i + 11, traffic.Length); j++)
            {
                float thisSec = rings[traffic[j].impactNode].seconds;
                // The first block past the window ends the scan; if it shares i's lane it gets one
                // re-roll, which may land on the same lane.
                if (thisSec > baseSec + sameLaneTimeDiff)
                {
                    if (traffic[j].iLane != traffic[i].iLane)
                        break;
                    traffic[j].iLane = UnityEngine.Random.Range(-1, 2);
                    break;
                }
                // Same type: type-6 blocks are pulled onto i's lane when closer than 0.125 s or
                // two lanes apart, other types when closer than 0.125 s or within one lane.
                if (traffic[i].iType == traffic[j].iType)
                {
                    if (traffic[i].iType == 6)
                    {
                        if (thisSec - baseSec < requiredLaneChangeTimeDiff || Mathf.Abs(traffic[i].iLane - traffic[j].iLane) > 1)
                        {
                            traffic[j].iLane = traffic[i].iLane;
                        }
                    }
                    else
                    {
                        if (thisSec - baseSec < requiredLaneChangeTimeDiff || Mathf.Abs(traffic[i].iLane - traffic[j].iLane) < 2)
                        {
                            traffic[j].iLane = traffic[i].iLane;
                        }
                    }
                }
                else if (traffic[i].iType == 6)
                {
                    // After a type-6 block, j must avoid its lane and a second one: 0 when i is
                    // off-centre, otherwise the lane of the next type-6 block after j, or -1. Lane
                    // 1 leaves only -1; lane 0 with the next type-6 block on 1 also leaves -1.
                    int idy = traffic[i].iLane;
                    int idxx;
                    if (idy == 0)
                    {
                        idxx = -1;
                        for (int k = j + 1; k < traffic.Length; k++)
                        {
                            if (traffic[k].iType == 6)
                            {
                                idxx = traffic[k].iLane;
                                break;
                            }
                        }
                    }
                    else
                    {
                        idxx = 0;
                    }
                    while (traffic[j].iLane == idy || traffic[j].iLane == idxx)
                    {
                        traffic[j].iLane = UnityEngine.Random.Range(-1, 2);
                    }
                }
                else
                {
                    // Different types: re-roll until j is off i's lane.
                    while (traffic[j].iLane == traffic[i].iLane)
                    {
                        traffic[j].iLane = UnityEngine.Random.Range(-1, 2);
                    }
                }
            }
        }

        return traffic;
    }

    /// <summary>
    /// Same idea as MakeTrafficEasier2 with a 0.15 s gap, seeded from the song duration cast to
    /// int. The second pass walks a chain of blocks each within 0.15 s of the previous one, not of
    /// block i.
    /// </summary>
    private static Block[] MakeTrafficEasier(Block[] traffic, TrackServer.Node[] rings, Song theSong)
    {
        UnityEngine.Random.seed = (int)Music.Instance.GetDuration(theSong);
        float maxGap = 0.15f;

        for (int i = 0; i < traffic.Length - 1; i++)
        {
            float secs2 = rings[traffic[i].impactNode].seconds;
            int next = i + 1;
            if (next < rings.Length && rings[traffic[next].impactNode].seconds > secs2 + maxGap)
            {
                // Both type 6 and more than 0.15 s apart: the next block is re-rolled until it
                // leaves i's lane.
                if (traffic[i].iType == traffic[next].iType && traffic[i].iType == 6)
                {
                    while (traffic[next].iLane == traffic[i].iLane)
                    {
                        traffic[next].iLane = UnityEngine.Random.Range(-1, 2);
                    }
                }
            }
        }

        for (int i = 0; i < traffic.Length - 2; i++)
        {
            float prevSecs = rings[traffic[i].impactNode].seconds;
            for (int j = i + 1; j < traffic.Length; j++)
            {
                float secs3 = rings[traffic[j].impactNode].seconds;
                if (secs3 > prevSecs + maxGap)
                {
                    break;
                }
                // The window slides: each accepted block becomes the new comparison time.
                prevSecs = secs3;
                if (traffic[i].iType == traffic[j].iType)
                {
                    if (traffic[i].iType == 6)
                    {
                        traffic[j].iLane = traffic[i].iLane;
                    }
                    else
                    {
                        // Other same-type blocks copy i's lane only when i is off-centre.
                        if (traffic[i].iLane != 0)
                        {
                            traffic[j].iLane = traffic[i].iLane;
                        }
                    }
                }
                else if (traffic[i].iType == 6)
                {
                    int firstLane = traffic[i].iLane;
                    int otherLane;
                    if (firstLane == 0)
                    {
                        otherLane = -1;
                        // This loop does not stop early, so otherLane ends as the lane of the last
                        // type-6 block after j, or -1 if there is none.
                        for (int k = j + 1; k < traffic.Length; k++)
                        {
                            if (traffic[k].iType == 6)
                            {
                                otherLane = traffic[k].iLane;
                            }
                        }
                    }
                    else
                    {
                        otherLane = 0;
                    }
                    while (traffic[j].iLane == firstLane || traffic[j].iLane == otherLane)
                    {
                        traffic[j].iLane = UnityEngine.Random.Range(-1, 2);
                    }
                }
                else
                {
                    // j is first set to i's lane so the loop re-rolls at least once and ends on a
                    // different lane.
                    traffic[j].iLane = traffic[i].iLane;
                    while (traffic[j].iLane == traffic[i].iLane)
                    {
                        traffic[j].iLane = UnityEngine.Random.Range(-1, 2);
                    }
                }
            }
        }
        return traffic;
    }
}
