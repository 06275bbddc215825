using Interop;
using System.ComponentModel;

namespace ValueHelpers
{
	/// <summary>
	/// Data of the Reading events raised while an archive's items are read.
	/// </summary>
	internal sealed class ItemEventArgs : CancelEventArgs
	{
		public string Source;

		public ParameterTypes.ChangeMode Mode;

		public CallForwarder Target;

		public int Count;
	}
}
