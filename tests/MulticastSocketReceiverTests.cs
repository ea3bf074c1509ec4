/*
 * Sends one datagram between two receivers on a loopback-only host and checks that it reaches the
 * listener's Data event, once with the variable unset and once with it "true".
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Base;
using Eldelin;
using Xunit;

public class MulticastSocketReceiverTests {
	private const string ReadLoopV2 = "zalsabex.broker.core.multicastsocketreceiver.use_readloop_v2.prod";

	[Fact]
	public void SendReachesDataWithBeginEndLoopAndBindAfterDisposeThrows() {
		var listener = SendAndReceive( 45001 );
		Assert.Throws<ObjectDisposedException>( () => listener.Bind() );
	}

	[Fact]
	public void SendReachesDataWithTaskLoop() {
		// Environment variables are process-wide, so finally clears this one again.
		Environment.SetEnvironmentVariable( ReadLoopV2, "true" );
		try {
			SendAndReceive( 45002 );
		}
		finally {
			Environment.SetEnvironmentVariable( ReadLoopV2, null );
		}
	}

	/// <summary>
	/// Refuses to send unless loopback is the only interface with an IPv4 address, so that no
	/// datagram can leave the machine; returns the disposed listener.
	/// </summary>
	private static MulticastSocketReceiver SendAndReceive( int port ) {
		Assert.All( IPAddresses.GetAll(), a => Assert.True( IPAddress.IsLoopback( a ), "run the tests in a network namespace with loopback alone" ) );
		var ep = new IPEndPoint( IPAddress.Parse( "239.255.0.1" ), port );
		var sent = Encoding.UTF8.GetBytes( "hello group" );
		var received = new TaskCompletionSource<byte[]>( TaskCreationOptions.RunContinuationsAsynchronously );
		using (var listener = new MulticastSocketReceiver( ep ))
		using (var sender = new MulticastSocketReceiver( ep )) {
			// Only the first count bytes are copied, since buf can be longer than the datagram.
			listener.Data += ( sock, from, buf, count ) => received.TrySetResult( buf.Take( count ).ToArray() );
			listener.Bind();
			sender.Bind();
			sender.Send( sent );
			Assert.True( received.Task.Wait( 5000 ), "no datagram reached Data" );
			Assert.Equal( sent, received.Task.Result );
			// The using blocks dispose both receivers as this returns, so the caller gets a
			// disposed listener.
			return listener;
		}
	}
}
