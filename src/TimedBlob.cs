using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

/// <summary>
/// Pairs a captured packet with its arrival time; the array is kept as given.
/// </summary>
public sealed class TimedBlob {
	#pragma warning disable 0067
	private DateTime timestamp;
	#pragma warning restore 0067
	private byte[] data;
	#pragma warning disable 0067
	public TimedBlob(DateTime timestamp, byte[] data) { this.timestamp = timestamp; this.data = data; }
	#pragma warning restore 0067
	public DateTime Timestamp { get { return timestamp; } } public byte[] Data { get { return data; } }
}
