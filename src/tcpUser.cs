/*
 * Creates a tcpClient when the component starts and calls its Start.
 */
using UnityEngine;

public class tcpUser : MonoBehaviour
{
    tcpClient client;
    void Start()
    {
        client = new tcpClient();
        client.Start();
    }
}
