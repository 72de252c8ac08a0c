using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ovorp.Network
{
    /// <summary>
    /// A UDP socket with a background thread that receives packets and hands them on.
    /// </summary>
    public class UdpThread : IDisposable
    {
        public UdpClient Network;

        private Action<Packet, IPEndPoint> FPacketHandler;
        private Action<UdpThread, IPEndPoint, SocketException> FExceptionHandler;
        private Thread FThread;
        private volatile bool FDisposed;

        /// <summary>
        /// Binds the port and starts receiving.
        /// </summary>
        public UdpThread(int APort, Action<Packet, IPEndPoint> APacketHandler,
            Action<UdpThread, IPEndPoint, SocketException> AExceptionHandler)
        {
            FPacketHandler = APacketHandler;
            FExceptionHandler = AExceptionHandler;
            Network = new UdpClient(APort);
            FThread = new Thread(Receive);
            FThread.IsBackground = true;
            FThread.Start();
        }

        private void Receive()
        {
            var remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
            while (!FDisposed)
            {
                try
                {
                    byte[] data = Network.Receive(ref remoteIpEndPoint);
                    FPacketHandler(Packet.FromByteArray(data), remoteIpEndPoint);
                }
                catch (SocketException e)
                {
                    if (!FDisposed)
                    {
                        FExceptionHandler(this, remoteIpEndPoint, e);
                    }
                }
                catch (ObjectDisposedException)
                {
                    // The socket was closed by Dispose; the loop ends.
                }
            }
        }

        /// <summary>
        /// Closes the socket; the receive thread ends.
        /// </summary>
        public void Dispose()
        {
            FDisposed = true;
            Network.Close();
        }
    }
}
