using System;
using System.Net.NetworkInformation;

namespace Base {
	/// <summary>
	/// Raises ReachabilityChanged whenever the machine's network addresses change.
	/// </summary>
	public sealed class NetworkReachability {
		public static readonly NetworkReachability Instance = new NetworkReachability();

		public event Action<NetworkReachability> ReachabilityChanged;

		private NetworkReachability() {
			NetworkChange.NetworkAddressChanged += ( sender, e ) => ReachabilityChanged?.Invoke( this );
		}
	}
}
