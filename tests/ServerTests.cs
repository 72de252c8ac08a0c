/*
 * Tests drive a server over loopback UDP: each test starts one on a port the operating system
 * picks, reads that port back from its UdpThread, and talks to it through a UdpClient using the
 * Packet wire format. Send and Receive turn packets into datagrams and back, while Drain and Until
 * consume the stream of UpdateToClient packets a joined client is sent every step. Because the
 * client's reads time out, a silent server shows up as a SocketException, which several tests
 * expect. The last tests call the server's socket-exception handler directly, dispose a bare
 * UdpThread, and round-trip every packet type in memory.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Ovorp;
using Ovorp.Network;
using Xunit;
using Server = OvorpServer.OvorpServer;

public class ServerTests
{
    Server FServer;
    UdpClient FClient;

    UdpClient NewClient()
    {
        // PortNumber 0 lets the operating system choose a free port, so the real one must be read
        // from the bound socket.
        var client = new UdpClient("127.0.0.1", ((IPEndPoint)FServer.FUdpThread.Network.Client.LocalEndPoint).Port);
        // The 500 ms timeout makes a missing reply throw SocketException instead of blocking the
        // test forever.
        client.Client.ReceiveTimeout = 500;
        return client;
    }

    static void Send(UdpClient AClient, Packet APacket)
    {
        byte[] bytes = APacket.ToByteArray();
        AClient.Send(bytes, bytes.Length);
    }

    static Packet Receive(UdpClient AClient)
    {
        IPEndPoint sender = null;
        return Packet.FromByteArray(AClient.Receive(ref sender));
    }

    void Drain(int ACount)
    {
        // Each read must be an update; a timeout throws, failing the test.
        for (int i = 0; i < ACount; i++) Assert.IsType<UpdateToClient>(Receive(FClient));
    }

    UpdateToClient Until(Func<UpdateToClient, bool> ACondition)
    {
        // Gives up after 40 updates and returns null, so a null result proves no update met the
        // condition.
        for (int i = 0; i < 40; i++)
        {
            var update = (UpdateToClient)Receive(FClient);
            if (ACondition(update)) return update;
        }
        return null;
    }

    // A server with AGame on a free port, as Main starts it, and a client that asks to connect.
    ConnectionResponse Connect(string AGame)
    {
        FServer = new Server { PortNumber = 0 };
        FServer.LoadGame(AGame);
        new Thread(FServer.Run) { IsBackground = true }.Start();
        while (FServer.FUdpThread == null) Thread.Sleep(10);
        FClient = NewClient();
        Send(FClient, new ConnectionRequest("alice"));
        return (ConnectionResponse)Receive(FClient);
    }

    // Connected to the Sample game, once the first update shows the connection is listed.
    void Join()
    {
        Assert.Equal(ConnectionResponseCode.Good, Connect("Sample.dll").Code);
        Drain(1);
    }

    [Fact]
    public void StartWithoutArgumentsGivesUsage()
    {
        var main = typeof(Server).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // Reflection wraps whatever Main throws in TargetInvocationException, so the usage text is
        // on the inner exception.
        var e = Assert.Throws<TargetInvocationException>(() => main.Invoke(null, new object[] { new string[0] }));
        Assert.Equal("Usage: OvorpServer.exe Game.dll [Port Number]", e.InnerException.Message);
    }

    [Fact]
    public void WithoutGameConnectionIsDeclined()
    {
        // Loading the library itself as the game: the test expects a decline and then no updates
        // at all.
        var response = Connect("Ovorp.dll");
        Assert.Equal(ConnectionResponseCode.GameDeclinedConnection, response.Code);
        Assert.Equal("Game not loaded on server.", response.Message);
        Assert.Throws<SocketException>(() => Receive(FClient));
    }

    [Fact]
    public void ConnectedClientGetsUpdatesEveryStep()
    {
        Join();
        Drain(5);
    }

    [Fact]
    public void InputIsTakenOnlyFromConnectedClients()
    {
        Join();
        Send(FClient, new UpdateToServer(new InputSet(5)));
        Send(FClient, new UpdateToServer(new InputSet(3)));
        // After keys 5 then 3, the update showing 3 carries 5 as LastPressedKeys.
        Assert.Equal(5u, Until(AUpdate => AUpdate.InputSet.PressedKeys == 3).InputSet.LastPressedKeys);
        var stranger = NewClient();
        // This client never sent a ConnectionRequest, so it gets no reply and its keys 9 never
        // reach the joined client's next 40 updates.
        Send(stranger, new UpdateToServer(new InputSet(9)));
        Assert.Throws<SocketException>(() => Receive(stranger));
        Assert.Null(Until(AUpdate => AUpdate.InputSet.PressedKeys != 3));
    }

    [Fact]
    public void TextCommandsAreAnsweredInUpdates()
    {
        Join();
        var lines = new List<string>();
        // The empty line yields no reply, because Execute returns when there are no words. Replies
        // may be spread over several updates, so Until gathers lines until three have arrived.
        foreach (string message in new[] { "", "name Bob", "frobnicate", "name" }) Send(FClient, new TextMessage(message));
        Until(AUpdate => { lines.AddRange(AUpdate.Messages); return lines.Count >= 3; });
        Assert.Equal(new[] { "Your name is now Bob.", "Unknown command: frobnicate", "Usage: name NEWNAME" }, lines);
    }

    [Fact]
    public void OnlyAResetDropsTheConnection()
    {
        Join();
        var client = new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)FClient.Client.LocalEndPoint).Port);
        // Error 10060 (timed out) leaves the connection in place and 60 more updates arrive; 10054
        // (connection reset) removes it, so the updates stop.
        FServer.HandleSocketException(FServer.FUdpThread, client, new SocketException(10060));
        Drain(60);
        FServer.HandleSocketException(FServer.FUdpThread, client, new SocketException(10054));
        Assert.Throws<SocketException>(() => Drain(100));
    }

    [Fact]
    public void DisposeClosesSocketAndEndsThreadQuietly()
    {
        int calls = 0;
        var udpThread = new UdpThread(0, (APacket, AAddress) => { }, (ASender, AAddress, AException) => calls++);
        int port = ((IPEndPoint)udpThread.Network.Client.LocalEndPoint).Port;
        // The private thread is fetched so the test can check that it really ends.
        var thread = (Thread)typeof(UdpThread).GetField("FThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(udpThread);
        udpThread.Dispose();
        Assert.True(thread.Join(2000));
        // No handler calls: Dispose sets FDisposed before closing, so the exception from the
        // closed socket is not reported.
        Assert.Equal(0, calls);
        // Binding the same port again succeeds only if Dispose released it.
        new UdpClient(port).Close();
    }

    [Fact]
    public void PacketsComeBackWhole()
    {
        Func<Packet, Packet> trip = APacket => Packet.FromByteArray(APacket.ToByteArray());
        Assert.Equal("alice", ((ConnectionRequest)trip(new ConnectionRequest("alice"))).LoginName);
        var response = (ConnectionResponse)trip(new ConnectionResponse("no", ConnectionResponseCode.GameDeclinedConnection));
        Assert.Equal(("no", ConnectionResponseCode.GameDeclinedConnection), (response.Message, response.Code));
        var input = ((UpdateToServer)trip(new UpdateToServer(new InputSet(1, 2)))).InputSet;
        Assert.Equal((1u, 2u), (input.PressedKeys, input.LastPressedKeys));
        var connection = new Connection { InputSet = new InputSet(3, 4) };
        connection.Messages.Enqueue("hi");
        var update = (UpdateToClient)trip(new UpdateToClient(connection));
        // A count of 0 shows the constructor emptied the connection's queue.
        Assert.Equal((3u, 4u, "hi", 0), (update.InputSet.PressedKeys, update.InputSet.LastPressedKeys, update.Messages[0], connection.Messages.Count));
        Assert.Equal("x", ((TextMessage)trip(new TextMessage("x"))).Message);
    }
}
