// Stand-in for the program's hidden start-up and string table: the real table and its decoder
// are not part of this project. StringTable answers an id's decimal digits (866 gives "866"),
// so every hidden string shows as its number; the start-up and constructor hooks do nothing.
using System.Globalization;
using System.Runtime.CompilerServices;

namespace SF5WgLn1r4FgrqSDMTa
{
	internal static class StringTable
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string GetString(int id)
		{
			return id.ToString(CultureInfo.InvariantCulture);
		}
	}
}

namespace LogHelpers
{
	internal static class Bootstrap
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Initialize()
		{
		}
	}
}

namespace Interop
{
	internal sealed partial class CallForwarder
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InitializeInstance(object o)
		{
		}
	}
}
