/*
 * Keeps one NetworkAdapter per local IP address returned by IPAddresses.GetAll. Each has a receive
 * socket bound to the group port and joined to the group on that interface, and a send socket
 * whose outgoing multicast interface is that adapter. Bind reconciles this dictionary with the
 * current addresses. It runs when called directly and again on every NetworkReachability change.
 * Subclasses learn of adapters through OnAdded and OnRemoved, which are called while _lock is
 * held. Bumping AddedSeq tells read loops started earlier to stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Base;

namespace Eldelin
{
	/*
	 * Common class containing multi-interface management behavior for a 
	 * multicast socket that treats multiple interfaces transparently.
	 */
	public class MulticastSocketHelper : IDisposable
	{
		/// <summary>
		/// Checked under _lock by Bind, the reachability handler, Sockets and subclasses; once it
		/// is set, Bind throws ObjectDisposedException.
		/// </summary>
		protected internal bool _isdisposed = false;

		protected IPEndPoint _ep;
		/// <summary>
		/// Guards the dictionary, each adapter's socket fields and the disposed flag. Subclasses
		/// take the same lock.
		/// </summary>
		protected readonly object _lock = new object();

		protected readonly Dictionary<IPAddress, NetworkAdapter> _networkadapters =
			new Dictionary<IPAddress, NetworkAdapter>();

		private Logger Log = new Logger("multicasthelper", "multicastreceiverdebug", "zalsabex.broker.core.multicastreceiver_debug", null, null, null, false);

		public MulticastSocketHelper( IPEndPoint ep)
		{
			_ep = ep;

			// No sockets exist until Bind is first called. Dispose removes this handler; until
			// then the singleton's event keeps this object reachable.
			NetworkReachability.Instance.ReachabilityChanged += ev_reachability_changed;
		}

		private void ev_reachability_changed(NetworkReachability r)
		{
			try
			{
				lock(_lock)
				{
					if (_isdisposed) return;
				    Bind();
				}
			}
			catch(Exception x)
			{
				// Exceptions are logged here instead of being thrown back into
				// NetworkReachability's event raising.
				Log.WriteException( "MulticastSocketReceiver::Bind", x );
			}
		}

		public void Bind()
		{
			lock(_lock)
			{
				if (_isdisposed) throw new ObjectDisposedException("MulticastSocketHelper");

				var ips = new List<IPAddress>(IPAddresses.GetAll());

				// make sure every needed adapter is there
				foreach(var ip in ips)
				{
					if (!_networkadapters.ContainsKey(ip))
					{
						// A new adapter starts without sockets and with a null Index. The sockets
						// are created further down in this same Bind.
						_networkadapters[ip] = new NetworkAdapter { Address = ip, Index = null };
					}
				}

				// clear out unneeded adapters
				foreach(var ip in _networkadapters.Keys.ToList())
				{
					if (!ips.Contains(ip))
					{
						var na = _networkadapters[ip];

						// Each step has its own empty catch, so a null or already closed socket
						// does not stop the steps that follow.
						try
						{
							na.RecvSocket.Close();
						}
						catch
						{
						}

						try
						{
							na.RecvSocket = null;
						}
						catch
						{
						}

						try
						{
							na.SendSocket.Close();
						}
						catch
						{
						}

						try
						{
							na.SendSocket = null;
						}
						catch
						{
						}

						// The subclass is notified before the entry leaves the dictionary.
						OnRemoved(na);
						_networkadapters.Remove(ip);
					}
				}

				// The three settings are read once per Bind. close_old_sockets closes a socket
				// when it is replaced. Sequence numbers retire old read loops.
				// always_recreate_sockets rebuilds both sockets on every Bind, even for adapters
				// that are unchanged.
				var use_old_close = Bits.Get("zalsabex.broker.core.multicastsocketreceiver.close_old_sockets").GetBool(true);
				var use_sequence_numbers = Bits.Get("zalsabex.broker.core.multicastsocketreceiver.use_sequence_numbers_for_readloops").GetBool(true);
				var always_recreate_sockets = Bits.Get("zalsabex.broker.core.multicastsocketreceiver.always_recreate_sockets").GetBool(false);

				// make sure all network adapters have what they need
				foreach(var na in _networkadapters.Values)
				{
					if ((null == na.RecvSocket) || always_recreate_sockets)
					{
						Socket sock = null;
						try
						{
							sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
							// Binds to the wildcard address on the group port, so datagrams arrive
							// whatever local address they were sent to. A failure to set
							// ReuseAddress is only logged.
							IPEndPoint ep = new IPEndPoint(IPAddress.Any, _ep.Port);

							try
							{
								sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
							}
							catch(SocketException x)
							{
								Log.WriteDebug("failed to set socket to reuseaddress, message: {0}", x);
							}

							sock.Bind(ep);
							// Joining the group on na.Address is what ties this receive socket to
							// its adapter.
							sock.SetSocketOption(
								SocketOptionLevel.IP,
								SocketOptionName.AddMembership,
								new MulticastOption(_ep.Address, na.Address));

							Log.WriteDebug("receive socket bound to ipendpoint: {0}", ep.ToString());
							sock.ReceiveBufferSize = 32768;
						}
						catch(Exception x)
						{
							// On failure the socket field keeps its old value, which may be null,
							// so the next Bind tries again.
							if (null != sock) sock.Close();
							sock = null;
							Log.WriteWarning(
								"couldn't bind to iface {0}:{1}, _ep address: {2}, message: {3}",
								na.Address,
								_ep.Port,
								_ep.Address,
								x);
						}

						if (null != sock)
						{
							Socket oldsock = null;
							// The new socket is installed before the old one is closed. With
							// close_old_sockets off, the replaced socket is left unclosed.
							if (use_old_close && (null != na.RecvSocket)) oldsock = na.RecvSocket;
							na.RecvSocket = sock;
							if (null != oldsock) oldsock.Close();
						}
					}
					if ((null == na.SendSocket) || always_recreate_sockets)
					{
						Socket sock = null;
						try
						{
							sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
							// Port 0 lets the system choose an ephemeral source port.
							IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);

							sock.SetSocketOption(
								SocketOptionLevel.IP,
								SocketOptionName.MulticastLoopback,
								2);

							sock.Bind(ep);

							if (na.Index != null)
							{
								// An interface index is converted to network byte order before
								// being set as the multicast interface; otherwise the adapter's
								// address bytes are used.
								var index = IPAddress.HostToNetworkOrder(na.Index.Value);
								sock.SetSocketOption( // Always send on the requested interface in the list
									SocketOptionLevel.IP, SocketOptionName.MulticastInterface, index );
							}
							else
							{
								sock.SetSocketOption( // Always send on the requested interface in the list
									SocketOptionLevel.IP, SocketOptionName.MulticastInterface, na.Address.GetAddressBytes() );
							}

							Log.WriteDebug(
								"send socket bound to ipendpoint: {0}",
								ep.ToString());
							sock.ReceiveBufferSize = 32768;
						}
						catch(Exception x)
						{
							if (null != sock) sock.Close();
							sock = null;
							Log.WriteWarning(
								"couldn't bind to iface {0}:{1}, message: {2}",
								na.Address,
								0,
								x.Message);
						}

						if (null != sock)
						{
							Socket oldsock = null;
							if (use_old_close && (null != na.SendSocket)) oldsock = na.SendSocket;
							na.SendSocket = sock;
							if (null != oldsock) oldsock.Close();
						}
					}

					// This runs for every adapter that has a socket on every Bind, not only new
					// adapters. For example, AddedSeq goes from 3 to 4 before OnAdded, and loops
					// started with 3 then exit.
					if ((null != na.RecvSocket) || (null != na.SendSocket))
					{
						// increment sequence number so that old readloops terminate
						if (use_sequence_numbers) na.AddedSeq++;
						OnAdded(na);
					}
				}
			}
		}

		public IEnumerable<Socket> Sockets
		{
			get
			{
				// The list is filled under the lock and then returned, so callers get a snapshot.
				var result = new List<Socket>();

				lock(_lock)
				{
					if (_isdisposed) throw new ObjectDisposedException("MulticastOption");

					foreach(var na in _networkadapters.Values)
					{
						if (na.RecvSocket != null) result.Add(na.RecvSocket);
						if (na.SendSocket != null) result.Add(na.SendSocket);
					}
				}

				return result;
			}
		}

		protected virtual void OnAdded(NetworkAdapter na)
		{
		}

		protected virtual void OnRemoved(NetworkAdapter na)
		{
		}

		public void Dispose()
		{
			lock(_lock)
			{
				// Repeated calls do nothing.
				if (_isdisposed) return;
				_isdisposed = true;

				NetworkReachability.Instance.ReachabilityChanged -= ev_reachability_changed;

				// Sockets are closed, but the adapters stay in the dictionary and OnRemoved is not
				// called. Read loops stop because they see _isdisposed.
				foreach(var na in _networkadapters.Values)
				{
					if (na.RecvSocket != null)
					{
						try
						{
							na.RecvSocket.Close();
						}
						catch
						{
						}
					}
					if (na.SendSocket != null)
					{
						try
						{
							na.SendSocket.Close();
						}
						catch
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Mutable state for one interface. IsActive is set by subclasses in OnAdded and OnRemoved,
		/// and AddedSeq counts how many times Bind has activated the adapter.
		/// </summary>
		protected class NetworkAdapter
		{
			public IPAddress Address {  get; set; }
			public Socket RecvSocket { get; set; }
			public Socket SendSocket { get; set; }
			public bool IsActive { get; set; }
			public int? Index {  get; set; }
			public long AddedSeq { get; set; }
		}
	}

}
