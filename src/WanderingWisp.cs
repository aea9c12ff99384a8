/*
 * Makes a NavMeshAgent wander for as long as the object lives: Start loops forever, waiting a
 * random 4 to 11 seconds between moves. Each move starts a coroutine that picks a random point
 * near a random destination center and snaps it onto the NavMesh, retrying on the next frame until
 * a point is found.
 */
using UnityEngine;
using System.Collections;

public class WanderingWisp : MonoBehaviour
{

    public Transform[] destinationCenters;

    public float destinationRadius = 4f;

    private UnityEngine.AI.NavMeshAgent agent;

    // Use this for initialization
    IEnumerator Start()
    {

        agent = this.GetComponent<UnityEngine.AI.NavMeshAgent>();

        while (true)
        {
            yield return new WaitForSeconds(Random.Range(4f, 11f));
            StartCoroutine(SetToRandomDestination());
        }
    }

    IEnumerator SetToRandomDestination()
    {
        bool succeeded = false;
        while (!succeeded)
        {
            Vector3 destinationCenter = destinationCenters[Random.Range(0, destinationCenters.Length)].position;
            Vector3 vecToSet = destinationCenter + UnityEngine.Random.insideUnitSphere * destinationRadius;
            UnityEngine.AI.NavMeshHit navInfo;
            // Searches within 1 unit of the point, and only in the NavMesh areas in mask 1.
            succeeded = UnityEngine.AI.NavMesh.SamplePosition(vecToSet, out navInfo, 1.0f, 1);
            if (succeeded)
            {
                agent.destination = navInfo.position;
            }
            else
            {
                yield return null;
            }
        }
    }


}
