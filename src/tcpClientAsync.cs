/*
 * Empty component whose Start and Update do nothing yet.
 */
using UnityEngine;
using System.Net.Sockets;

public class tcpClientAsync : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {
    }
}
