/*
 * Marks the renderer on a mode or skin list tile whose material shows the tile's picture
 * (uigraphic.jpg); ModeSelect and RingDesignManager find it under the tile and load the picture into it.
 */
using UnityEngine;

public class RingDesignMaterialPointer : MonoBehaviour
{
}
