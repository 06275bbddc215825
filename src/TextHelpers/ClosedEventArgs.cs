using Interop;
using System;
using System.ComponentModel;

namespace TextHelpers
{
	/// <summary>
	/// Data of the ErrorRaised event: a handler that sets Cancel lets the run go on.
	/// </summary>
	internal sealed class ClosedEventArgs : CancelEventArgs
	{
		public string Source;

		public CallForwarder Target;

		public Exception Error;
	}
}
