using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Base {
	public static class IPAddresses {
		/// <summary>
		/// The IPv4 unicast addresses of every local interface, loopback included; no filter on
		/// OperationalStatus, since Linux's loopback reports Unknown.
		/// </summary>
		public static IEnumerable<IPAddress> GetAll() {
			return NetworkInterface.GetAllNetworkInterfaces()
				.SelectMany( ni => ni.GetIPProperties().UnicastAddresses )
				.Select( ua => ua.Address )
				.Where( a => a.AddressFamily == AddressFamily.InterNetwork );
		}
	}
}
