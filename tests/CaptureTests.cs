/*
 * Tests BinaryLogWriter by reading its files back through Records, which checks the file header
 * once and then formats each record as seconds, six-digit microseconds and hex bytes. The first
 * test covers timestamps and appending; the second feeds packets captured by RawSocketListener
 * into a writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class CaptureTests
{
	// Checks the header (magic, version 2.4, zone, accuracy, snapshot length, raw IP); gives records as "seconds.micros bytes".
	static string[] Records(string path)
	{
		using (var reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
		{
			// Shift binds tighter than or, so the version word is 2 | 0x40000, read as two 16-bit
			// halves.
			Assert.Equal(new uint[] { 0xa1b2c3d4, 2 | 4 << 16, 0, 0, 65535, 101 }, Enumerable.Range(0, 6).Select(i => reader.ReadUInt32()).ToArray());
			var records = new List<string>();
			while (reader.BaseStream.Position < reader.BaseStream.Length)
			{
				string time = reader.ReadUInt32() + "." + reader.ReadUInt32().ToString("D6");
				uint length = reader.ReadUInt32();
				// Captured and original lengths must match, so no packet is cut short.
				Assert.Equal(length, reader.ReadUInt32());
				records.Add(time + " " + BitConverter.ToString(reader.ReadBytes((int)length)));
			}
			return records.ToArray();
		}
	}

	[Fact]
	public void WritesRecordsThroughAtOnceAndAppendsWithoutSecondHeader()
	{
		string path = Path.GetTempFileName();
		var writer = new BinaryLogWriter(path, WriterOptions.RawIP, FileMode.Create, 1048576, true);
		// 1234567 ticks is 123456.7 µs, so the record shows 123456 and the partial microsecond is
		// dropped.
		writer.WritePacket(new TimedBlob(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc).AddTicks(1234567), new byte[] { 0x45, 1, 2 }));
		// Local-time input must still give UTC seconds, here 1000000000, and 10 ticks gives 1 µs.
		writer.WritePacket(new TimedBlob(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc).AddTicks(10).ToLocalTime(), new byte[] { 0x60, 9, 8, 7 }));
		// Records are read before Close, so each packet must already be on disk.
		Assert.Equal(new[] { "1704164645.123456 45-01-02", "1000000000.000001 60-09-08-07" }, Records(path));
		writer.Close();
		writer = new BinaryLogWriter(path, WriterOptions.RawIP, FileMode.Append, 1048576);
		writer.WritePacket(new TimedBlob(new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc), new byte[] { 0x45 }));
		writer.Close();
		// A second header would appear as extra records after the first two.
		Assert.Equal(new[] { "1.000000 45" }, Records(path).Skip(2));
	}

	// Needs root and the receive-all stand-in preloaded (README).
	[Fact]
	public void ListenerHandsEveryPacketToTheWriterUntilStopped()
	{
		string path = Path.GetTempFileName();
		byte[] marker = Guid.NewGuid().ToByteArray();
		string hex = BitConverter.ToString(marker);
		var writer = new BinaryLogWriter(path, WriterOptions.RawIP);
		var listener = new RawSocketListener(IPAddress.Parse("127.0.0.1"), 0);
		int seen = 0;
		// Start blocks, so it runs on a background thread.
		new Thread(() => listener.Start(packet => { writer.WritePacket(packet); if (BitConverter.ToString(packet.Data).Contains(hex)) Interlocked.Increment(ref seen); }, writer.Close)) { IsBackground = true }.Start();
		using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			for (byte i = 0; i < 3; i++) udp.Send(marker.Concat(new[] { i }).ToArray(), 17, (IPEndPoint)udp.Client.LocalEndPoint);
		// Waits at most 50 × 100 ms.
		for (int wait = 0; wait < 50 && Volatile.Read(ref seen) < 3; wait++) Thread.Sleep(100);
		Assert.True(listener.Stop() >= 3);
		for (int i = 0; i < 3; i++) Assert.Single(Records(path), record => record.EndsWith(hex + "-0" + i));
	}
}
