/*
 * Deactivates its GameObject on Awake whenever the private isMonstercat flag differs from
 * disableIfNotMonstercat; matching values leave it active.
 */
using UnityEngine;

public class MonstercatToggler : MonoBehaviour
{
	public bool disableIfNotMonstercat = true;

	private bool isMonstercat;

	private void Awake()
	{
		if (disableIfNotMonstercat && !isMonstercat)
		{
			base.gameObject.SetActive(false);
		}
		if (!disableIfNotMonstercat && isMonstercat)
		{
			base.gameObject.SetActive(false);
		}
	}
}
