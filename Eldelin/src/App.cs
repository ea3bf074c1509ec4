using System;
using System.IO;
using System.Net;
using System.Text;
using Base;

namespace Eldelin {
	/// <summary>
	/// The program's commands: reassemble, listen and send.
	/// </summary>
	public static class App {
		private const string Usage =
			"usage: DalreTro reassemble RECORDING OUTPUT\n" +
			"       DalreTro listen GROUP:PORT\n" +
			"       DalreTro send GROUP:PORT TEXT";

		/// <summary>
		/// Exit code 2 for a wrong command line, 1 for a failure inside a command.
		/// </summary>
		public static void Main( string[] args ) {
			var command = args.Length > 0 ? args[0] : null;
			int nargs;
			switch (command) {
				case "reassemble": case "send": nargs = 3; break;
				case "listen": nargs = 2; break;
				default: nargs = -1; break;
			}
			if (args.Length != nargs) {
				Console.Error.WriteLine( Usage );
				Environment.ExitCode = 2;
				return;
			}
			try {
				switch (command) {
					case "reassemble": Reassemble( args[1], args[2] ); break;
					case "listen": Listen( IPEndPoint.Parse( args[1] ) ); break;
					case "send": Send( IPEndPoint.Parse( args[1] ), args[2] ); break;
				}
			}
			catch (Exception x) {
				Console.Error.WriteLine( command + ": " + x.Message );
				Environment.ExitCode = 1;
			}
		}

		private static void Reassemble( string recording, string output ) {
			using (var input = File.OpenRead( recording ))
			using (var stream = File.Create( output ))
				Backpatch.Reassemble( input, stream );
		}

		/// <summary>
		/// Prints each datagram until a line is read from standard input or it ends.
		/// </summary>
		private static void Listen( IPEndPoint ep ) {
			using (var receiver = new MulticastSocketReceiver( ep )) {
				receiver.Data += ( sock, from, buf, count ) =>
					Console.WriteLine( from + " " + count + " bytes\n" + Utils.ToXxd( buf, 0, count ) );
				receiver.Bind();
				Console.ReadLine();
			}
		}

		private static void Send( IPEndPoint ep, string text ) {
			using (var receiver = new MulticastSocketReceiver( ep )) {
				receiver.Bind();
				receiver.Send( Encoding.UTF8.GetBytes( text ) );
			}
		}
	}
}
