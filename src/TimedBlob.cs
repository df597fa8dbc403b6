/*
 * Pairs a packet's bytes with its arrival time; the array is kept as given, not copied.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

public sealed class TimedBlob {
	private DateTime timestamp;
	private byte[] data;
	public TimedBlob(DateTime timestamp, byte[] data) { this.timestamp = timestamp; this.data = data; }
	public DateTime Timestamp { get { return timestamp; } } public byte[] Data { get { return data; } }
}
