/*
 * Receives multicast datagrams on every adapter's send and receive sockets, raises Data for each
 * one, and sends to the group through every send socket. OnAdded starts one read loop per socket,
 * using either the async/await loop or the Begin/End callback loop, as chosen by a setting in the
 * constructor. Each loop captures AddedSeq when it starts and ends once that value changes, the
 * adapter becomes inactive or the object is disposed. A loop reuses its buffer for the next
 * receive, so a Data handler must copy any bytes it keeps.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Base;

namespace Eldelin
{
	public class MulticastSocketReceiver : MulticastSocketHelper
	{
		public MulticastSocketReceiver( IPEndPoint ep, int bufsize = 16384 )
			: base( ep )
		{
			// Read only once, so changing the setting affects only receivers created later.
			_use_readloop2 = Bits.Get("zalsabex.broker.core.multicastsocketreceiver.use_readloop_v2.prod").GetBool(false);
			_bufsize = bufsize;
		}

		/// <summary>
		/// Bind calls this while already holding _lock; taking it again here works because Monitor
		/// locks are re-entrant. The Task from _ReadLoop2 is not awaited: each loop runs on its own
		/// after its first await.
		/// </summary>
		protected override void OnAdded( MulticastSocketHelper.NetworkAdapter na )
		{
			lock( _lock )
			{
				Log.WriteDebug("------------------multicast receiver added socket " + na.Address?.ToString());
				
				// capture access to 'isactive'
				na.IsActive = true;

				if(_use_readloop2)
				{
					if (na.SendSocket != null)
						_ReadLoop2( na, na.SendSocket, new byte[_bufsize], na.AddedSeq);
					
					if (na.RecvSocket != null)
						_ReadLoop2( na, na.RecvSocket, new byte[_bufsize], na.AddedSeq);
				}
				else
				{
					// open receive loops
					if (na.SendSocket != null)
						_ReadLoop( na, na.SendSocket, new byte[_bufsize], na.AddedSeq );
					if (na.RecvSocket != null)
						_ReadLoop( na, na.RecvSocket, new byte[_bufsize], na.AddedSeq );
				}
			}
		}
		protected override void OnRemoved(MulticastSocketHelper.NetworkAdapter na)
		{
			lock( _lock )
			{
				Log.WriteDebug("------------------multicast receiver removed socket " + na.Address?.ToString());
				// Loops for this adapter stop at their next check of IsActive.
				na.IsActive = false;
			}
		}

		public void Send(byte[] bs)
		{
			lock( _lock )
			{
				// After Dispose, Send silently does nothing.
				if (_isdisposed) return;

				// send on all network adapters
				foreach(var na in _networkadapters.Values)
				{
					if (na.SendSocket != null)
						na.SendSocket.BeginSendTo(
							bs,
							0,
							bs.Length,
							SocketFlags.None,
							_ep,
							delegate( IAsyncResult ar )
							{
								try
								{
									na.SendSocket.EndSendTo( ar );
								}
								catch( Exception ex )
								{
									// Send failures are only logged; the caller is not told.
									Log.WriteDebug( "UDP EndSendTo({0}) failed: {1}", _ep, ex );
								}
							},
							null
						);
				}
			}
		}

		/// <summary>
		/// The arguments are the receiving socket, the sender, the loop's shared buffer and the
		/// byte count; only the first count bytes of the buffer belong to this datagram.
		/// </summary>
		public event Action<Socket, IPEndPoint, byte[], int> Data;

		async Task _ReadLoop2(NetworkAdapter na, Socket sock, byte[] buf, long seq)
		{
			Log.WriteDebug(string.Format(
				"readloop2 start, our seq: {0} adapter seq: {1}",
				seq,
				na.AddedSeq));
			
			while(true)
			{
				Log.WriteDebug(string.Format(
					"readloop2 loop start, our seq: {0} adapter seq: {1}",
					seq,
					na.AddedSeq));

				// fetch receive task
				Task<SocketReceiveFromResult> receivetask;
				try
				{
					lock(_lock)
					{
						// The checks and the start of the receive happen under the lock. The await
						// is outside it, so the lock is not held while waiting for data.
						if (_isdisposed || (!na.IsActive) || (seq != na.AddedSeq)) break;

						// This is a placeholder that only gives ReceiveFromAsync the address
						// family; the real sender comes back in the result.
						var ep = new IPEndPoint(0, 0);
						receivetask = sock.ReceiveFromAsync(
							new ArraySegment<byte>(buf, 0, buf.Length), 
							SocketFlags.None,
							ep);
					}
				}
				catch(ObjectDisposedException)
				{
					// doesn't need looking at, means shutting down always
					break;
				}
				catch(SocketException)
				{
					// supposedly doesn't need anything other than to shut down the read loop
					break;
				}
				catch(Exception ex2)
				{
					Log.WriteException("in readloop before receive", ex2);
					break;
				}

				// wait for receive
				try
				{
					var result = await receivetask;

					lock(_lock)
					{
						// abort if port changed
						if (_isdisposed || (!na.IsActive) || (seq != na.AddedSeq)) break;

						var recvd = result.ReceivedBytes;
						var remoteep = result.RemoteEndPoint;
						var d = Data;

						Log.WriteDebug(
							"------------------multicast receiver async got {0} to address {1}",
							Utils.ToXxd(buf, 0, recvd),
							na.Address.ToString());

						// The handler runs while _lock is held, so it blocks Bind, Send and the
						// other loops until it returns.
						if (null != d)
							d(sock, (IPEndPoint)remoteep, buf, recvd);
					}
				}
				catch(ObjectDisposedException)
				{
					// doesn't need looking at, means shutting down always
					break;
				}
				catch(SocketException)
				{
					// supposedly doesn't need anything other than to shut down the read loop
					break;
				}
				catch(Exception ex)
				{
					// Other failures after the receive are logged and the loop carries on.
					// Disposal and socket exceptions end it.
					Log.WriteException("in readloop after receive", ex);
				}
			}
		}

		/// <summary>
		/// Each call posts a single BeginReceiveFrom. Its callback handles one datagram and then
		/// calls _ReadLoop again, which rechecks the loop's state before posting the next receive.
		/// </summary>
		void _ReadLoop(NetworkAdapter na, Socket sock, byte[] buf, long seq)
		{
			Log.WriteDebug(string.Format(
				"readloop start, our seq: {0} adapter seq: {1}",
				seq,
				na.AddedSeq));

			lock( _lock )
			{
				if (_isdisposed || (!na.IsActive) || (seq != na.AddedSeq)) return;

				try
				{
					EndPoint ep = new IPEndPoint( 0, 0 );
					sock.BeginReceiveFrom( buf, 0, buf.Length, SocketFlags.None, ref ep, ar =>
					{
                        Log.WriteDebug(string.Format(
                            "readloop beginreceivefrom callback, our seq: {0} adapter seq: {1}",
                            seq,
                            na.AddedSeq));

						try
						{
							lock( _lock )
							{
								// Returning here ends this loop for good: EndReceiveFrom is not
								// called and no further receive is posted.
								if (_isdisposed || (!na.IsActive) || (seq != na.AddedSeq)) return;
							}

							// Receive(): if the EP is I.P.A.Any:PORT then it receives from all endpoints
							try
							{
								Action<Socket, IPEndPoint, byte[], int> d;

								int count = 0;
								EndPoint from = new IPEndPoint(0, 0);

								// Unlike _ReadLoop2, the receive is completed and Data is raised
								// outside _lock.
								count = sock.EndReceiveFrom( ar, ref from );
								d = Data;
								Log.WriteDebug("------------------multicast receiver got {0}", Utils.ToXxd(buf, 0, count));
								if (null != d) d(sock, (IPEndPoint)from, buf, count);
							}
							catch( Exception ex )
							{
								Base.Log.WriteException( "in readloop async cb:", ex );
							}
							finally
							{
								// The finally block posts the next receive even when
								// EndReceiveFrom or the handler throws. The setting is read on
								// every datagram, so it takes effect while the loop is running.
								if (_bit_queue_read_loop_to_new_thread.GetBool(false))
								{
									Log.WriteDebug("queueing readloop to new thread");
									ThreadPool.QueueUserWorkItem(_ => _ReadLoop(na, sock, buf, seq));
								}
								else
								{
									Log.WriteDebug("running readloop in current thread");
									_ReadLoop(na, sock, buf, seq);
								}
							}
						}
						catch( Exception ex )
						{
							Log.WriteException( "in readloop", ex );
						}
					}, this );
				}
				catch( Exception ex )
				{
					Log.WriteException( "in readloop before receivefrom", ex );
				}
			}
		}

		int _bufsize;
		bool _use_readloop2;
		Bit _bit_queue_read_loop_to_new_thread = Bits.Get(
			"zalsabex.broker.core.multicastsocketreceiver.queue_read_loop_to_new_thread");

		private Logger Log = new Logger("multicastreceiver", "multicastreceiverdebug", "zalsabex.broker.core.multicastreceiver_debug", null, null, null, false);
	}
}
