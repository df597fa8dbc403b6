using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

internal sealed class CallbackHost {
	#pragma warning disable 0067
		/// <summary>
		/// One static listener is shared by all instances.
		/// </summary>
		private static RawSocketListener listener; public CallbackHost() { } private delegate void CompletionCallback(System.IAsyncResult result);
	#pragma warning restore 0067
}
