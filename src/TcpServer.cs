/*
 * Holds a TCP listener, a fixed 256-slot connection table and a queue of pending messages, each
 * with its own lock object. Shutdown stops the listener, disconnects every non-null connection and
 * then sets Connections to null.
 */
using System.Collections.Generic;
using System.Net.Sockets;

internal sealed class TcpServer
{
    public TcpListener Listener;
    public ClientConnection[] Workers;
    public LinkedList<string> PendingMessages = new LinkedList<string>();
    public object MessageLock = new object();
    public ClientConnection[] Connections = new ClientConnection[256];
    public object ConnectionLock = new object();

    public void Shutdown()
    {
        this.Listener.Stop();
        for (int i = 0; i < this.Connections.Length; i++)
        {
            ClientConnection connection = this.Connections[i];
            if (connection != null)
            {
                connection.Disconnect();
            }
        }
        // After this, Connections is null, so any code that indexes it must not run after
        // Shutdown.
        this.Connections = null;
    }
}
