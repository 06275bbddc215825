/*
 * Holds the data one extraction event hands its handlers, with Cancel inherited from
 * CancelEventArgs. The parameterised constructor fills every field except Done and Total, which
 * both constructors leave at zero.
 */
using Interop;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CollectionHelpers
{
	/// <summary>
	/// Data of the Extracting events raised while items are taken out into a folder.
	/// </summary>
	internal sealed class CollectionOps : CancelEventArgs
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public CollectionOps()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public CollectionOps(string source, bool before, int count, int index, CallForwarder target, string key)
		{
			Source = source;
			// A false before gives After, so this constructor can report no other step.
			Mode = before ? ParameterTypes.ChangeMode.Before : ParameterTypes.ChangeMode.After;
			Count = count;
			Index = index;
			Target = target;
			Key = key;
		}

		public string Source;

		public ParameterTypes.ChangeMode Mode;

		public int Count;

		public int Index;

		public CallForwarder Target;

		public string Key;

		public long Done;

		public long Total;
	}
}
