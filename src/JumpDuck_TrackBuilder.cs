/*
 * Lays out the jump/duck course on the highway: one action per ring. Each beat block of the track
 * becomes an obstacle held for ObstacleSeconds: a hurdle to jump on a loud beat (normalised intensity
 * of one half or more), a platform to duck under on a soft one. After each obstacle the next
 * GapSeconds stay open. GetNodeActions builds the course when the highway's rings are new and puts
 * one object (a copy of hurdlePrefab or platformPrefab, else an empty one) under this object at the
 * first ring of each obstacle; player2D scores its players against the actions.
 */
using System.Collections.Generic;
using UnityEngine;

public class JumpDuck_TrackBuilder : MonoBehaviour
{
	public enum NodeAction { none, jump, duck }

	const float ObstacleSeconds = 0.3f;
	const float GapSeconds = 1f;

	public GameObject hurdlePrefab;
	public GameObject platformPrefab;

	private NodeAction[] nodeActions;
	private TrackServer.Node[] builtFrom;
	private List<GameObject> obstacles = new List<GameObject>();

	public NodeAction[] GetNodeActions()
	{
		TrackServer.Node[] rings = Highway.Instance.rings;
		if (rings != null && rings != builtFrom)
			Build(rings);
		return nodeActions;
	}

	void Build(TrackServer.Node[] rings)
	{
		builtFrom = rings;
		nodeActions = new NodeAction[rings.Length];
		foreach (GameObject go in obstacles)
			Destroy(go);
		obstacles.Clear();
		float openFrom = GapSeconds;
		for (int i = 0; i < rings.Length; i++)
		{
			if (!rings[i].hasBlock || rings[i].seconds < openFrom)
				continue;
			NodeAction action = rings[i].intensityNormalized >= 0.5f ? NodeAction.jump : NodeAction.duck;
			float end = rings[i].seconds + ObstacleSeconds;
			for (int j = i; j < rings.Length && rings[j].seconds < end; j++)
				nodeActions[j] = action;
			openFrom = end + GapSeconds;

			GameObject prefab = action == NodeAction.jump ? hurdlePrefab : platformPrefab;
			GameObject obstacle = prefab != null ? (GameObject)Instantiate(prefab) : new GameObject(action == NodeAction.jump ? "Hurdle" : "Platform");
			obstacle.transform.parent = transform;
			obstacle.transform.position = rings[i].pos;
			obstacle.transform.rotation = rings[i].rot;
			obstacles.Add(obstacle);
		}
	}
}
