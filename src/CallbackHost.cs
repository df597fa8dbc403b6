/*
 * Entry point that records every packet received on the given interface address into the given
 * file until Ctrl+C.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

internal sealed class CallbackHost {
		private static RawSocketListener listener; public CallbackHost() { } private delegate void CompletionCallback(System.IAsyncResult result);

		/// <summary>
		/// Start blocks in its receive loop; on Ctrl+C, Stop calls writer.Close and the handler
		/// prints the count.
		/// </summary>
		static int Main(string[] args) { if (args.Length < 2) { System.Console.Error.WriteLine("usage: Program.exe <interface address> <capture file>"); return 1; } BinaryLogWriter writer = new BinaryLogWriter(args[1], WriterOptions.RawIP); listener = new RawSocketListener(System.Net.IPAddress.Parse(args[0]), 0); System.Console.CancelKeyPress += delegate { System.Console.Error.WriteLine(listener.Stop() + " packets captured"); }; listener.Start(writer.WritePacket, writer.Close); return 0; }
}
