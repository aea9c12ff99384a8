/*
 * Keeps search nodes in a linked list ordered by cost, and draws debug markers for blocked terrain
 * cells. Add splices each node in by cost and ExtractFirst pops the head, so callers check HasNext
 * before extracting. DebugPath calls Clear for the chunk first, then rebuilds that chunk's marker
 * list in a shared static dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace TerraVol
{
    public class MinHeap //min priority queue
    {
        private SearchNode listHead;
        public bool HasNext() { return listHead != null; }
        /// <summary>
        /// Follows nextListElem links from the head and splices the item in front of the first
        /// successor whose cost is not lower, so it goes ahead of equal-cost nodes already there.
        /// </summary>
        public void Add(SearchNode item)
        {
            if (listHead == null)
            {
                this.listHead = item;
                return;
            }
            else if (item.cost <= listHead.cost)
            {
                item.nextListElem = listHead;
                listHead = item;
                return;
            }
            SearchNode currentListPtr = listHead;
            while (currentListPtr.nextListElem != null && currentListPtr.nextListElem.cost < item.cost)
            {
                currentListPtr = currentListPtr.nextListElem;
            }
            item.nextListElem = currentListPtr.nextListElem;
            currentListPtr.nextListElem = item;
        }

        /// <summary>
        /// HasNext must be true before calling, because on an empty list listHead is null and the
        /// next line throws.
        /// </summary>
        public SearchNode ExtractFirst()
        {
            SearchNode returnVal = listHead;
            listHead = listHead.nextListElem;
            return returnVal;
        }
    }

    public static class PathDebuger
    {
        /// <summary>
        /// Clear empties a chunk's list but keeps its key, so the next redraw reuses the same list.
        /// </summary>
        private static Dictionary<ChunkData, List<GameObject>> cubes = new Dictionary<ChunkData, List<GameObject>>();

        public static void Clear(ChunkData chunk)
        {
            List<GameObject> goList;
            if (!cubes.TryGetValue(chunk, out goList))
                return;

            foreach (var go in goList)
            {
                UnityEngine.Object.Destroy(go);
            }
            goList.Clear();
        }
    
    
        public static void DebugPath(ChunkData chunk)
        {
            Clear(chunk);
            // Scans a fixed 8 by 8 by 8 range of 512 cells.
            for (int x = 0; x < 8; ++x)
            {
                for (int y = 0; y < 8; ++y)
                {
                    for (int z = 0; z < 8; ++z)
                    {
                        var block = chunk.GetBlock(x, y, z);
                        if (block != null)
                        {
                            if (block.IsPathBlocked == true)
                            {
                                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                                // Adds the block's cell to the chunk's position and scales each
                                // axis by block size, so block x 3 in chunk x 8 lands at 11 *
                                // Chunk.SIZE_X_BLOCK.
                                cube.transform.position = new Vector3((block.Position.x + chunk.Position.x) * Chunk.SIZE_X_BLOCK, (block.Position.y + chunk.Position.y) * Chunk.SIZE_Y_BLOCK, (block.Position.z + chunk.Position.z) * Chunk.SIZE_Z_BLOCK);
                                cube.transform.localScale = new Vector3(1, 2, 1);
                                cube.GetComponent<Collider>().enabled = false;
                                cube.GetComponent<Renderer>().material.color = !block.IsPathBlocked ? Color.blue : Color.red;
                                cube.layer = 2;  //ignore raycast
                                List<GameObject> goList;
                                // A chunk's list is created only when its first blocked cell is
                                // found.
                                if (!cubes.TryGetValue(chunk, out goList))
                                {
                                    goList = new List<GameObject>();
                                    cubes.Add(chunk, goList);
                                }
                                goList.Add(cube);
                            }
                        }
                    }
                }
            }
        }
    }
}
