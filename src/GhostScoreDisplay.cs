using UnityEngine;

public class GhostScoreDisplay : MonoBehaviour 
{
	
}
