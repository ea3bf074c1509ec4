/*
 * Holds a list of event handlers, each paired with the SynchronizationContext that was current on
 * the thread that added it. Invoke takes one snapshot of the array and hands each handler to that
 * context's Post, or to ThreadUtil's work queue when there was no context, so every handler runs
 * asynchronously. Add and Remove never change the array in place: they build a new copy and
 * publish it with Interlocked.CompareExchange, retrying if another thread changed Handlers in the
 * meantime.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Base;

namespace Eldelin {
	public struct CallingThreadEvent<HANDLER>  {
		/// <summary>
		/// Null means no handlers. It is replaced as a whole, never edited, so a snapshot taken by
		/// Invoke stays stable.
		/// </summary>
		internal CallingThreadHandler[] Handlers;

		public void Invoke( Action<HANDLER> cb_invokeone ) {
			CallingThreadHandler[] handlers = Handlers;
			if (handlers != null) foreach (var t in handlers) t.Invoke( cb_invokeone );
		}

		public void Add( HANDLER h ) {
			var cx = SynchronizationContext.Current;
			for (;;) {
				var prevhandlers = Handlers;

				int prevcount;
				CallingThreadHandler[] nexthandlers;
				if (prevhandlers==null) {
					prevcount = 0;
					nexthandlers = new CallingThreadHandler[1];
				}
				else {
					prevcount = prevhandlers.Length;
					nexthandlers = new CallingThreadHandler[prevcount+1];
					prevhandlers.CopyTo( nexthandlers, 0 );
				}

				nexthandlers[prevcount] = new CallingThreadHandler( cx, h );

				// The swap works on this instance's field, so a copy of the struct does not see
				// later changes made through the original.
				if (prevhandlers == Interlocked.CompareExchange( ref Handlers, nexthandlers, prevhandlers )) return;
			}
		}
		/// <summary>
		/// The match includes the current SynchronizationContext, so removing from a thread whose
		/// context differs from the one in use at Add finds nothing and returns. Only the first
		/// matching entry is removed.
		/// </summary>
		public void Remove( HANDLER h ) {
			var cx = SynchronizationContext.Current;
			for (;;) {
				var prevhandlers = Handlers;
				if (prevhandlers == null) return;

				var maybe = new CallingThreadHandler( cx, h );
				int index = -1;
				int i = 0;
				foreach (var existing in prevhandlers) {
					if (existing.Equals( maybe )) {
						index = i;
						break;
					}
					++i;
				}
				if (index == -1) return;

				var prevcount = prevhandlers.Length;
				CallingThreadHandler[] nexthandlers;
				// Removing the last handler resets Handlers to null instead of leaving an empty
				// array.
				if (prevcount == 1)
					nexthandlers = null;
				else {
					nexthandlers = new CallingThreadHandler[prevcount - 1];
					int k = 0;
					for (int j = 0; j < prevhandlers.Length; ++j)
						if (j != index) nexthandlers[k++] = prevhandlers[j];
				}

				if (prevhandlers == Interlocked.CompareExchange( ref Handlers, nexthandlers, prevhandlers )) return;
			}
		}

		internal struct CallingThreadHandler {
			private readonly HANDLER _h;
			private readonly SynchronizationContext _cx;

			public CallingThreadHandler( SynchronizationContext cx, HANDLER h ) {
				_h = h;
				_cx = cx;
			}

			internal void Invoke( Action<HANDLER> cb_invokeone ) {
				var h = _h;
				if (null == _cx)
					// called on non SynchronizingAware thread.
					ThreadUtil.QueueUserWorkItem( _ => cb_invokeone( h ),null,null );
				else
					_cx.Post( _ => cb_invokeone( h ), null );
			}

			public override bool Equals( object o ) {
				var that = (CallingThreadHandler) o;

				var d1 = _h as Delegate;
				var d2 = that._h as Delegate;

				// When the setting is off and both handlers are delegates, two separately created
				// delegates for the same method and target count as equal. Otherwise only the same
				// object reference matches. Both branches also require the same context.
				if (!Bits.Get( "zalsabex.broker.core.callingthread_use_referenceequals_only" ).GetBool( false ) &&
					(d1 != null) && (d2 != null))
					return d1.Method == d2.Method && d1.Target == d2.Target && _cx == that._cx;
				else
					return (object)_h == (object)that._h && _cx == that._cx;
			}
			public override int GetHashCode() {
				return _h.GetHashCode() ^ _cx.GetHashCode();
			}
		}
	}
}
