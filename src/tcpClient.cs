/*
 * The game socket's TCP client, made and started by tcpUser. Start connects in the background to the
 * game server's host and port (from AS2.Globals.BaseUrl) and keeps the connection; the outcome is
 * logged. The code defines no messages for it, so nothing is sent or read.
 */
using System;
using System.Net.Sockets;
using UnityEngine;

public class tcpClient
{
	private TcpClient client;

	public void Start()
	{
		Uri server = new Uri(AS2.Globals.BaseUrl);
		client = new TcpClient();
		client.ConnectAsync(server.Host, server.Port).ContinueWith(t =>
			Debug.Log(t.IsFaulted ? "tcpClient: could not connect to " + server.Authority : "tcpClient: connected to " + server.Authority));
	}
}
