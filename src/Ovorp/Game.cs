using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;

namespace Ovorp
{
    /// <summary>
    /// The base of a game plug-in; a game DLL NAME.dll holds NAME.NAMEGame derived from it.
    /// </summary>
    public abstract class Game
    {
        /// <summary>
        /// The connected clients, IPEndPoint to Connection.
        /// </summary>
        public virtual Hashtable ConnectionList { get; set; }

        public virtual int GameTime { get; set; }
        public virtual Assembly GameAssembly { get; set; }
        public virtual string GameAssemblyFileName { get; set; }

        /// <summary>
        /// Sets up an empty game at time zero.
        /// </summary>
        public virtual void Initalize()
        {
            ConnectionList = new Hashtable();
            GameTime = 0;
        }

        /// <summary>
        /// One step of the game.
        /// </summary>
        public virtual void Think()
        {
            GameTime++;
        }

        /// <summary>
        /// Puts the new player on the connection and lets it in.
        /// </summary>
        public virtual ConnectionResponse HandleConnectionRequest(ConnectionRequest ARequest, Connection AConnection)
        {
            AConnection.Players.Add(new Player { LoginName = ARequest.LoginName });
            return new ConnectionResponse("Welcome, " + ARequest.LoginName + ".", ConnectionResponseCode.Good);
        }

        /// <summary>
        /// Called before a connection is removed.
        /// </summary>
        public virtual void HandleDisconnect(Connection AConnection)
        {
        }
    }

    /// <summary>
    /// One client's link to the game.
    /// </summary>
    public class Connection
    {
        public IPEndPoint Address;
        public ArrayList Players = new ArrayList();
        public InputSet InputSet = new InputSet();

        /// <summary>
        /// Text lines waiting for the client's next update.
        /// </summary>
        public Queue Messages = Queue.Synchronized(new Queue());
    }

    /// <summary>
    /// A player in the game.
    /// </summary>
    public class Player
    {
        public string LoginName;
    }

    /// <summary>
    /// Loads game assemblies from disk.
    /// </summary>
    public static class FileUtility
    {
        public static Assembly LoadGameAssembly(string AFileName)
        {
            return Assembly.LoadFile(Path.GetFullPath(AFileName));
        }
    }

    /// <summary>
    /// The text commands a client may send.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Runs a command line from a client and queues its reply on the connection.
        /// </summary>
        public static void Execute(Connection AConnection, string AMessage)
        {
            string[] words = AMessage.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            switch (words[0])
            {
                case "name":
                    if (words.Length < 2)
                    {
                        AConnection.Messages.Enqueue("Usage: name NEWNAME");
                    }
                    else
                    {
                        ((Player)AConnection.Players[0]).LoginName = words[1];
                        AConnection.Messages.Enqueue("Your name is now " + words[1] + ".");
                    }
                    break;
                default:
                    AConnection.Messages.Enqueue("Unknown command: " + words[0]);
                    break;
            }
        }
    }
}
