/*
 * Writes captured packets to a file in the classic pcap format. The constructor opens the stream
 * and writes the 24-byte global header, each WritePacket call adds a 16-byte record header and the
 * packet bytes, and Close ends the file. All integers go through BitConverter, so they are in host
 * byte order, which pcap readers detect from the magic number.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

public sealed partial class BinaryLogWriter {
		/// <summary>
		/// Defaults to overwriting the file, with a 1 MiB buffer and no write-through.
		/// </summary>
		private System.IO.FileStream fileStream; private System.DateTime epoch; private bool isOpen; private string filename; private bool writeThrough; public BinaryLogWriter(string path, WriterOptions linkType) : this(path, linkType, System.IO.FileMode.Create, 1048576) { }

	public BinaryLogWriter(string path, WriterOptions linkType, System.IO.FileMode fileMode, int bufferSize) : this(path, linkType, fileMode, bufferSize, false) { }

	public BinaryLogWriter(string path, WriterOptions linkType, System.IO.FileMode fileMode, int bufferSize, bool writeThrough)
	{
		filename = path;
		// Record times count from the Unix epoch: a packet 1.5 s after it is 15,000,000 ticks,
		// which becomes 1 second and 5,000,000 / 10 = 500,000 microseconds.
		epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
		this.writeThrough = writeThrough;
		// With write-through, each record is also flushed once written, so readers sharing the
		// file see whole packets.
		if (writeThrough)
		{
			fileStream = new System.IO.FileStream(path, fileMode, System.IO.FileAccess.Write, System.IO.FileShare.Read, bufferSize, System.IO.FileOptions.WriteThrough);
		}
		else
		{
			fileStream = new System.IO.FileStream(path, fileMode, System.IO.FileAccess.Write, System.IO.FileShare.Read, bufferSize, System.IO.FileOptions.SequentialScan);
		}
		isOpen = true;
		// Appending to a non-empty file skips the header, so new records continue the existing
		// capture.
		if (fileMode != System.IO.FileMode.Append || fileStream.Position == 0L)
		{
			// global header: magic number, version 2.4, time zone, accuracy, snapshot length, link type
			fileStream.Write(ToBytes(0xa1b2c3d4u), 0, 4);
			fileStream.Write(ToBytes((ushort)2), 0, 2);
			fileStream.Write(ToBytes((ushort)4), 0, 2);
			fileStream.Write(ToBytes(0u), 0, 4);
			fileStream.Write(ToBytes(0u), 0, 4);
			fileStream.Write(ToBytes(65535u), 0, 4);
			fileStream.Write(ToBytes((uint)linkType), 0, 4);
		}
	}

	private static byte[] ToBytes(uint value) { return System.BitConverter.GetBytes(value); } private static byte[] ToBytes(ushort value) { return System.BitConverter.GetBytes(value); }

	/// <summary>
	/// Record: seconds and microseconds since the epoch (UTC), captured and original length, bytes.
	/// </summary>
	public void WritePacket(TimedBlob packet) { long ticks = (packet.Timestamp.ToUniversalTime() - epoch).Ticks; uint length = (uint)packet.Data.Length; fileStream.Write(ToBytes((uint)(ticks / System.TimeSpan.TicksPerSecond)), 0, 4); fileStream.Write(ToBytes((uint)(ticks % System.TimeSpan.TicksPerSecond / 10)), 0, 4); fileStream.Write(ToBytes(length), 0, 4); fileStream.Write(ToBytes(length), 0, 4); fileStream.Write(packet.Data, 0, packet.Data.Length); if (writeThrough) { fileStream.Flush(); } }

	/// <summary>
	/// The isOpen flag makes repeated calls do nothing.
	/// </summary>
	public void Close() { if (isOpen) { isOpen = false; fileStream.Close(); } }
}

// Link type of the capture file: raw IP, packets that begin with their IPv4 or IPv6 header.
public enum WriterOptions { RawIP = 101 }
