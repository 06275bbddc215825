using System;
using System.Runtime.CompilerServices;

namespace lEoPSHZs2TFVgMjq8pD
{
	/// <summary>
	/// Thrown when a header's field is too short for what it must hold.
	/// </summary>
	internal sealed class ReaderException : Exception
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ReaderException(string message) : base(message)
		{
		}
	}
}
