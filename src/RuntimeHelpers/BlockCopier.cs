using System.IO;
using System.Runtime.CompilerServices;

namespace RuntimeHelpers
{
	internal static class BlockCopier
	{
		/// <summary>
		/// Reads from the stream into the buffer until count bytes are in or the stream ends,
		/// and returns the bytes read.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ReadBlock(object o, object buffer, int offset, int count, object state)
		{
			int total = 0;
			while (total < count)
			{
				int read = ((Stream)o).Read((byte[])buffer, offset + total, count - total);
				if (read == 0)
				{
					break;
				}
				total += read;
			}
			return total;
		}
	}
}
