/*
 * Hosts a game class loaded from an assembly and serves it to clients over UDP. Main builds the
 * server, which starts a 25 ms timer, then sets the optional port, loads the game and calls Run,
 * which starts the UDP thread. That thread calls HandlePacket and HandleSocketException, which
 * change input sets directly but queue accepted connections and reset endpoints. On each timer
 * tick, under a lock, the server advances the game, sends every listed connection an update and
 * then drains those queues into the game's ConnectionList.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Threading;
using Ovorp;
using Ovorp.Network;
using Timer = System.Timers.Timer;

namespace OvorpServer
{
    /// <summary>
    /// This is the main game server.
    /// </summary>
    public class OvorpServer : IDisposable
    {
        private Timer FPrimaryTimer;
        private Game FGame;

        public UdpThread FUdpThread;

        public int PortNumber = 1701;
        /// <summary>
        /// These queues are synchronized because network callbacks fill them while timer ticks
        /// drain them, so ConnectionList is changed only inside the locked tick.
        /// </summary>
        private Queue ConnectionsToBeRemoved = Queue.Synchronized(new Queue());
        private Queue ConnectionsToBeAdded = Queue.Synchronized(new Queue());

        // Constructor:
        //   Initalizes a Server object.
        public OvorpServer()
        {
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
            Trace.AutoFlush = true;
            Trace.WriteLine("Ovorp Server Started");

            // Fires every 25 ms, about 40 ticks a second; System.Timers.Timer raises Elapsed on
            // thread-pool threads.
            FPrimaryTimer = new Timer(25);
            FPrimaryTimer.Elapsed += PrimaryTimer_Elapsed;
            FPrimaryTimer.Enabled = true;

            // This raises only the thread that builds the server, which is Main's thread, not the
            // timer or network threads.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
        }


        /// <summary>
        /// Break any bindings and shutdown the network thread.
        /// </summary>
        public void Dispose()
        {
            // FUdpThread stays null until Run, so disposing before Run only stops the timer.
            if (FUdpThread != null)
            {
                FUdpThread.Dispose();
            }
            FPrimaryTimer.Dispose();
        }

        private void PrimaryTimer_Elapsed(object ASender, System.Timers.ElapsedEventArgs AArgs)
        {
            // A tick that runs late waits for the one before it to end.
            lock (FPrimaryTimer)
            {
                if (FGame != null)
                {
                    FGame.Think();
                    if (FGame.GameTime % 1 == 0)
                    {
                        byte[] UpdateBuffer;

                        // Each connection gets its own UpdateToClient built from that connection,
                        // so the buffer is rebuilt for every client.
                        foreach (Connection connection in FGame.ConnectionList.Values)
                        {
                            UpdateBuffer = new UpdateToClient(connection).ToByteArray();
                            FUdpThread.Network.Send(UpdateBuffer, UpdateBuffer.Length, connection.Address);
                        }
                    }
                    // Queues are drained after sending, so a connection accepted during this tick
                    // gets its first update on the next tick.
                    UpdateConnectionList();
                }
            }
        }

        /// <summary>
        /// This function will load the game dll in from disk.
        /// </summary>
        /// <param name="AAssemblyFilename">Path to the game assembly.</param>
        public void LoadGame(string AAssemblyFilename)
        {
            Assembly GameAssembly = FileUtility.LoadGameAssembly(AAssemblyFilename);

            // For "C:\Games\Pong.dll" this gives "Pong.dll", and cutting the last four characters
            // gives "Pong.PongGame"; a path with no backslash gives LastIndexOf -1, so the whole
            // string is kept.
            String GameAssemblyName = AAssemblyFilename.Substring(AAssemblyFilename.LastIndexOf('\\') + 1);
            String GameName = String.Format(
                "{0}.{0}Game",
                GameAssemblyName.Substring(0, GameAssemblyName.Length - 4));

            Trace.WriteLine(String.Format(
                "Creating {0}", GameName));
            // Assembly.CreateInstance returns null when no type has that name, which the else
            // branch reports; a found type that isn't a Game makes the cast throw.
            FGame = (Game)GameAssembly.CreateInstance(GameName);

            if (FGame != null)
            {
                // GameAssembly and GameAssemblyFileName are assigned only after Initalize returns.
                FGame.Initalize();
                FGame.GameAssembly = GameAssembly;
                FGame.GameAssemblyFileName = AAssemblyFilename;
                Trace.WriteLine("Game Created");
            }
            else
            {
                Trace.WriteLine("Game Creation Failed");
            }
        }

        /// <summary>
        /// This function handles connection initializations from clients.
        /// </summary>
        /// <param name="AClientAddress">The IP address and port of the client.</param>
        /// <param name="AConnectionRequest">The connection request.</param>
        public void NewConnection(IPEndPoint AClientAddress, ConnectionRequest AConnectionRequest)
        {
            Trace.WriteLine(string.Format("Hey there, stranger {0}", AClientAddress));

            ConnectionResponse connectionResponse;

            // The game decides whether to accept and receives this connection, already bound to
            // the client's endpoint.
            var connection = new Connection();
            connection.Address = AClientAddress;

            if (FGame != null)
            {
                connectionResponse = FGame.HandleConnectionRequest(AConnectionRequest, connection);
            }
            else
            {
                connectionResponse = new ConnectionResponse(
                    "Game not loaded on server.", ConnectionResponseCode.GameDeclinedConnection);
            }
            Trace.WriteLine(string.Format(
                "Response code to new player: {0}", connectionResponse.Code));

            if (connectionResponse.Code == ConnectionResponseCode.Good)
            {
                // An accepted connection is only queued; the timer tick adds it to ConnectionList.
                ConnectionsToBeAdded.Enqueue(connection);
            }

            // The response is sent whatever its code, so a declined client is told why.
            byte[] Buffer = connectionResponse.ToByteArray();
            FUdpThread.Network.Send(Buffer, Buffer.Length, AClientAddress);

        }

        /// <summary>
        /// This function handles socket exception events that may arrise.
        /// </summary>
        /// <param name="ASender">The sending UdpThread object.</param>
        /// <param name="ARemoteIpEndPoint">The address where the exception (probably) originated</param>
        /// <param name="AException">The exception that was thrown.</param>
        public void HandleSocketException(UdpThread ASender, System.Net.IPEndPoint ARemoteIpEndPoint, System.Net.Sockets.SocketException AException)
        {
            switch (AException.ErrorCode)
            {
                // Only a reset connection is acted on: its endpoint is queued for removal and
                // every other socket error is ignored.
                case (int)System.Net.Sockets.SocketError.ConnectionReset:
                    ConnectionsToBeRemoved.Enqueue(ARemoteIpEndPoint);
                    break;
            }
        }

        /// <summary>
        /// This function handles packet events that may arrise.
        /// </summary>
        /// <param name="APacket">The recieved packet.</param>
        /// <param name="ARemoteIpEndPoint">The address of the sender.</param>
        public void HandlePacket(Packet APacket, System.Net.IPEndPoint ARemoteIpEndPoint)
        {
            switch (APacket.GetPacketType())
            {
                case PacketType.ConnectionRequest:
                    NewConnection(ARemoteIpEndPoint,
                                  (ConnectionRequest)APacket);
                    break;


                case PacketType.UpdateToServer:
                    // Packets from endpoints not in ConnectionList are dropped, as are all packets
                    // while no game is loaded.
                    if (FGame != null && FGame.ConnectionList.ContainsKey(ARemoteIpEndPoint))
                    {
                        Connection connection = (Connection)FGame.ConnectionList[ARemoteIpEndPoint];
                        ((UpdateToServer)APacket).InputSet.LastPressedKeys = connection.InputSet.PressedKeys;
                        connection.InputSet = ((UpdateToServer)APacket).InputSet;
                    }
                    break;
                case PacketType.TextMessage:
                    if (FGame != null && FGame.ConnectionList.ContainsKey(ARemoteIpEndPoint))
                    {
                        // Text from a listed connection is passed with that connection to
                        // Commands.Execute.
                        Commands.Execute(
                                (Connection)FGame.ConnectionList[ARemoteIpEndPoint],
                                ((TextMessage)APacket).Message);
                    }
                    break;
            }
        }

        public void UpdateConnectionList()
        {
            while (ConnectionsToBeAdded.Count != 0)
            {
                Connection c = (Connection)ConnectionsToBeAdded.Dequeue();
                // A resent request for an endpoint that is already listed keeps the connection.
                if (!FGame.ConnectionList.Contains(c.Address))
                {
                    FGame.ConnectionList.Add(c.Address, c);
                    // The log shows the login name of the connection's first player.
                    Trace.WriteLine(String.Format("New Connection ({1}): {0}", c.Address, ((Player)c.Players[0]).LoginName));
                }
            }
            while (ConnectionsToBeRemoved.Count != 0)
            {
                IPEndPoint userKey = (IPEndPoint)ConnectionsToBeRemoved.Dequeue();
                // An endpoint that was never added, or was already removed, is skipped.
                if (FGame.ConnectionList.Contains(userKey))
                {
                    // The game is told of the disconnect while the connection is still listed; it
                    // is removed afterwards.
                    FGame.HandleDisconnect(
                        (Connection)FGame.ConnectionList[userKey]);
                    Trace.WriteLine(String.Format("{0} Disconnected", userKey));
                    FGame.ConnectionList.Remove(userKey);
                }
            }
        }

        public void Run()
        {
            // The UDP thread is created only here, so PortNumber must be set before Run.
            FUdpThread = new UdpThread(PortNumber, HandlePacket, HandleSocketException);

            // Run never returns; all work happens on the timer and network threads.
            while (true)
            {
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Entry point for the server.
        /// </summary>
        /// <param name="ACommandLineArgs">path to the game to load and port to serve on.</param>
        [STAThread]
        private static void Main(String[] ACommandLineArgs)
        {
            // The game path is required; the port is an optional second argument.
            if (ACommandLineArgs.Length < 1)
            {
                throw new Exception("Usage: OvorpServer.exe Game.dll [Port Number]");
            }
            else
            {
                // The timer starts here, but its ticks do nothing until LoadGame sets FGame.
                OvorpServer server = new OvorpServer();

                if (ACommandLineArgs.Length > 1)
                {
                    // int.Parse throws on a port that is not a number.
                    server.PortNumber = int.Parse(ACommandLineArgs[1]);
                }
                server.LoadGame(ACommandLineArgs[0]);
                server.Run();
            }
        }
    }
}
