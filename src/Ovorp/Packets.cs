using System;
using System.IO;

namespace Ovorp
{
    /// <summary>
    /// The kind of a packet, its first byte on the wire.
    /// </summary>
    public enum PacketType { ConnectionRequest, ConnectionResponse, UpdateToServer, UpdateToClient, TextMessage }

    /// <summary>
    /// The server's answer to a connection request.
    /// </summary>
    public enum ConnectionResponseCode { Good, GameDeclinedConnection }

    /// <summary>
    /// The keys held down by a client, one bit a key, now and at its previous update.
    /// </summary>
    public class InputSet
    {
        public uint PressedKeys;
        public uint LastPressedKeys;

        public InputSet(uint APressedKeys = 0, uint ALastPressedKeys = 0)
        {
            PressedKeys = APressedKeys;
            LastPressedKeys = ALastPressedKeys;
        }
    }

    /// <summary>
    /// A message between client and server: the type byte, then the packet's fields.
    /// </summary>
    public abstract class Packet
    {
        public abstract PacketType GetPacketType();

        /// <summary>
        /// Writes the fields that follow the type byte.
        /// </summary>
        protected abstract void WriteFields(BinaryWriter AWriter);

        /// <summary>
        /// The packet as it goes on the wire.
        /// </summary>
        public byte[] ToByteArray()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)GetPacketType());
            WriteFields(writer);
            return stream.ToArray();
        }

        /// <summary>
        /// Turns received bytes into the packet they hold.
        /// </summary>
        /// <param name="ABytes">A whole datagram.</param>
        public static Packet FromByteArray(byte[] ABytes)
        {
            var reader = new BinaryReader(new MemoryStream(ABytes));
            switch ((PacketType)reader.ReadByte())
            {
                case PacketType.ConnectionRequest:
                    return new ConnectionRequest(reader.ReadString());
                case PacketType.ConnectionResponse:
                    return new ConnectionResponse(reader.ReadString(), (ConnectionResponseCode)reader.ReadByte());
                case PacketType.UpdateToServer:
                    return new UpdateToServer(new InputSet(reader.ReadUInt32(), reader.ReadUInt32()));
                case PacketType.UpdateToClient:
                    var inputSet = new InputSet(reader.ReadUInt32(), reader.ReadUInt32());
                    var messages = new string[reader.ReadInt32()];
                    for (int i = 0; i < messages.Length; i++)
                    {
                        messages[i] = reader.ReadString();
                    }
                    return new UpdateToClient(inputSet, messages);
                case PacketType.TextMessage:
                    return new TextMessage(reader.ReadString());
            }
            throw new InvalidDataException("Unknown packet type");
        }
    }

    /// <summary>
    /// Client to server: asks to join the game.
    /// </summary>
    public class ConnectionRequest : Packet
    {
        public string LoginName;

        public ConnectionRequest(string ALoginName) { LoginName = ALoginName; }
        public override PacketType GetPacketType() { return PacketType.ConnectionRequest; }
        protected override void WriteFields(BinaryWriter AWriter) { AWriter.Write(LoginName); }
    }

    /// <summary>
    /// Server to client: the answer to a connection request.
    /// </summary>
    public class ConnectionResponse : Packet
    {
        public string Message;
        public ConnectionResponseCode Code;

        public ConnectionResponse(string AMessage, ConnectionResponseCode ACode)
        {
            Message = AMessage;
            Code = ACode;
        }

        public override PacketType GetPacketType() { return PacketType.ConnectionResponse; }

        protected override void WriteFields(BinaryWriter AWriter)
        {
            AWriter.Write(Message);
            AWriter.Write((byte)Code);
        }
    }

    /// <summary>
    /// Client to server: the keys the client holds down.
    /// </summary>
    public class UpdateToServer : Packet
    {
        public InputSet InputSet;

        public UpdateToServer(InputSet AInputSet) { InputSet = AInputSet; }
        public override PacketType GetPacketType() { return PacketType.UpdateToServer; }

        protected override void WriteFields(BinaryWriter AWriter)
        {
            AWriter.Write(InputSet.PressedKeys);
            AWriter.Write(InputSet.LastPressedKeys);
        }
    }

    /// <summary>
    /// Server to client, every step: the client's input as the server holds it and the text
    /// lines queued for it.
    /// </summary>
    public class UpdateToClient : Packet
    {
        public InputSet InputSet;
        public string[] Messages;

        public UpdateToClient(InputSet AInputSet, string[] AMessages)
        {
            InputSet = AInputSet;
            Messages = AMessages;
        }

        /// <summary>
        /// Builds the update for a connection and takes its queued lines off the queue.
        /// </summary>
        public UpdateToClient(Connection AConnection)
        {
            InputSet = AConnection.InputSet;
            lock (AConnection.Messages.SyncRoot)
            {
                Messages = Array.ConvertAll(AConnection.Messages.ToArray(), ALine => (string)ALine);
                AConnection.Messages.Clear();
            }
        }

        public override PacketType GetPacketType() { return PacketType.UpdateToClient; }

        protected override void WriteFields(BinaryWriter AWriter)
        {
            AWriter.Write(InputSet.PressedKeys);
            AWriter.Write(InputSet.LastPressedKeys);
            AWriter.Write(Messages.Length);
            foreach (string line in Messages)
            {
                AWriter.Write(line);
            }
        }
    }

    /// <summary>
    /// Client to server: a line of text, run as a command.
    /// </summary>
    public class TextMessage : Packet
    {
        public string Message;

        public TextMessage(string AMessage) { Message = AMessage; }
        public override PacketType GetPacketType() { return PacketType.TextMessage; }
        protected override void WriteFields(BinaryWriter AWriter) { AWriter.Write(Message); }
    }
}
