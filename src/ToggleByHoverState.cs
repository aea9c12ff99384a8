/*
 * Follows the gamepad hover of its compass (OnHoverChanged) and shows its target only while hovered.
 */
using UnityEngine;

public class ToggleByHoverState : MonoBehaviour
{
	public GameObject target;
	public bool isHovered;

	void OnHoverChanged(bool hovered)
	{
		isHovered = hovered;
		if (target != null)
			target.SetActive(hovered);
	}
}
