/*
 * Adds one handler with no synchronization context and one under a counting context. It then
 * checks that Invoke runs the first on a pool thread and posts the second to its context, and that
 * Remove drops a handler given an equal but new delegate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eldelin;
using Xunit;

public class CallingThreadEventTests {
	private readonly TaskCompletionSource<bool> _pooled = new TaskCompletionSource<bool>();
	private readonly List<string> _posted = new List<string>();

	private void OnPool( string s ) { _pooled.TrySetResult( Thread.CurrentThread.IsThreadPoolThread ); }
	private void OnContext( string s ) { _posted.Add( s ); }

	/// <summary>
	/// Counts the posts and runs each at once.
	/// </summary>
	private sealed class CountingContext : SynchronizationContext {
		public int Posts;
		public override void Post( SendOrPostCallback d, object state ) {
			++Posts;
			d( state );
		}
	}

	[Fact]
	public void HandlersRunWhereTheyWereAddedAndRemoveTakesANewDelegate() {
		var ev = new CallingThreadEvent<Action<string>>();
		var cx = new CountingContext();
		// The context belongs to the current thread, so the old one is restored in finally.
		var old = SynchronizationContext.Current;
		try {
			SynchronizationContext.SetSynchronizationContext( null );
			ev.Add( OnPool );
			SynchronizationContext.SetSynchronizationContext( cx );
			ev.Add( OnContext );

			ev.Invoke( h => h( "a" ) );
			Assert.True( _pooled.Task.Wait( 5000 ) && _pooled.Task.Result );
			Assert.Equal( 1, cx.Posts );
			Assert.Equal( new[] { "a" }, _posted );

			// A new delegate over the same method and target compares equal, so the next Invoke
			// posts nothing and Posts stays 1.
			ev.Remove( new Action<string>( OnContext ) );
			ev.Invoke( h => h( "b" ) );
			Assert.Equal( 1, cx.Posts );
		}
		finally {
			SynchronizationContext.SetSynchronizationContext( old );
		}
	}
}
