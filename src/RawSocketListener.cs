/*
 * Captures IP packets arriving at one local address through a raw socket. The constructor opens
 * and binds the socket and asks for all packets to be delivered. Start then loops, receiving into
 * a 65535-byte buffer, copying each datagram out, stamping it with its UTC arrival time and
 * passing it to the handler. Stop runs from another thread to end the loop and call the stop
 * handler, and a static mutex keeps handing on a packet and stopping apart.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

    internal sealed partial class RawSocketListener {
		/// <summary>
		/// The socket family follows the address, and binding uses port 0. If receive-all mode is
		/// refused, a message goes to standard error and socket-level-only mode is tried.
		/// </summary>
		private bool running; private System.Net.Sockets.Socket socket; private PacketHandler packetHandler; private StopHandler stopHandler; private int packetCount; internal readonly int port; internal RawSocketListener(System.Net.IPAddress address, int port) { this.port = port; packetCount = 0; if (address.AddressFamily == AddressFamily.InterNetworkV6) { socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetworkV6, System.Net.Sockets.SocketType.Raw, System.Net.Sockets.ProtocolType.IP); this.socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IPv6, System.Net.Sockets.SocketOptionName.HeaderIncluded, true); } else { socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Raw, System.Net.Sockets.ProtocolType.IP); this.socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP, System.Net.Sockets.SocketOptionName.HeaderIncluded, true); } socket.Bind(new IPEndPoint(address, 0)); if (address.AddressFamily == AddressFamily.InterNetworkV6) { this.socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IPv6, System.Net.Sockets.SocketOptionName.HeaderIncluded, true); } else { this.socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP, System.Net.Sockets.SocketOptionName.HeaderIncluded, true); } try { SetReceiveMode(ListenerState.ReceiveAll); } catch { System.Console.Error.WriteLine(CallerVerifier.GetString(1033414396)); SetReceiveMode(ListenerState.SocketLevelOnly); } }
		/// <summary>
		/// Static, so every instance shares one lock.
		/// </summary>
		private static System.Threading.Mutex mutex = new System.Threading.Mutex(); ~RawSocketListener() { running = false; if (socket != null) { socket.Close(); } if (mutex != null) { try { mutex.ReleaseMutex(); } catch (Exception) { } } }

	public delegate void PacketHandler(TimedBlob packet);

	public delegate void StopHandler();

	/// <summary>
	/// Sends the mode as its 4-byte integer value in the ReceiveAll control's input buffer.
	/// </summary>
	private void SetReceiveMode(ListenerState state) { socket.IOControl(System.Net.Sockets.IOControlCode.ReceiveAll, System.BitConverter.GetBytes((int)state), null); }

		/// <summary>
		/// Receives while running: each datagram is one IP packet, handed on with its arrival time.
		/// The mutex keeps a stop from cutting a packet being handed on.
		/// </summary>
		internal void Start(PacketHandler packetHandler, StopHandler stopHandler) { this.packetHandler = packetHandler; this.stopHandler = stopHandler; running = true; byte[] buffer = new byte[65535]; while (running) { int length = socket.Receive(buffer); System.DateTime arrival = System.DateTime.UtcNow; byte[] data = new byte[length]; System.Array.Copy(buffer, data, length); mutex.WaitOne(); if (running) { packetCount++; packetHandler(new TimedBlob(arrival, data)); } mutex.ReleaseMutex(); } }

	/// <summary>
	/// Holding the mutex waits out a handler call in progress. Once running is false, Start neither
	/// counts nor hands on later packets, so the returned count matches the records passed on.
	/// </summary>
	internal int Stop() { mutex.WaitOne(); running = false; stopHandler(); mutex.ReleaseMutex(); return packetCount; }
}

// Receive-all control values, as Winsock numbers them.
internal enum ListenerState { ReceiveAll = 1, SocketLevelOnly = 2 }
