using System.Threading;

namespace Base {
	public static class ThreadUtil {
		/// <summary>
		/// Runs callback with state on the thread pool; tag is taken and needs no use.
		/// </summary>
		public static void QueueUserWorkItem( WaitCallback callback, object state, object tag ) {
			ThreadPool.QueueUserWorkItem( callback, state );
		}
	}
}
