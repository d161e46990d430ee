using System.Collections.Generic;
using System.Net.Sockets;

/// <summary>
/// Class that handles clients
/// </summary>
internal sealed class ClientConnection
{
    /// <summary>
    /// The socket for the client
    /// </summary>
    public TcpClient Client;
    /// <summary>
    /// The port of the client
    /// </summary>
    public ushort Port;
    public byte Id;

    public byte MessageType;
    public bool IsOpen = true;
    public bool IsClosing;
    public NetworkStream Stream;
    public LinkedList<ChunkColumn> Pending = new LinkedList<ChunkColumn>();
    #region Constructors
    /// <summary>
    /// Takes the stream from the client once so later reads and writes share it.
    /// </summary>
    public ClientConnection(TcpClient client, byte id)
    {
        Id = id;
        Client = client;
        Stream = client.GetStream();
    }
    #endregion

    /// <summary>
    /// Closes the stream before the socket that owns it.
    /// </summary>
    public void Disconnect()
    {
        Stream.Close();
        Client.Close();
    }
}
