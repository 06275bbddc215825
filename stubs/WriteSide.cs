// Stand-ins for the write side of the archive, which only CallForwarder's forwarders name and
// no job of this program reaches: just the members the forwarders call. The abstract classes'
// static factories throw NotSupportedException.
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace HMHIUfe3JKcKmpNEGH4
{
	internal interface Cursor
	{
		long b67();
	}
}

namespace T5JAgkZ7Kvo7jhdwcr2
{
	internal interface Counter
	{
		long fk();

		void rpu5OALbsO(long position);

		long j2m();
	}
}

namespace Js2FgbeMS1RkYGyLv50
{
	internal interface Sink
	{
		void dc(int size);

		void SuF(eOSEcJeTNYCcSWpx5B6.FormatSettings settings);
	}
}

namespace xcBTe0IuYxpqIL4GaJ3
{
	internal interface IRecordSource
	{
		long dlO();

		object vm2();

		eOSEcJeTNYCcSWpx5B6.FormatSettings fX4();

		void hh(ResourceTypes.IResourceReleaser releaser);

		int hi();

		int Q7M();

		ParameterTypes.ChangeMode k7I();
	}
}

namespace ResourceTypes
{
	internal interface IResourceReleaser
	{
		void du(int count);

		void s58(int count);

		void tcZIUxlrHW(Stream stream);
	}
}

namespace lD7tPLZzPnqTrducqcj
{
	internal abstract class IArchiveWriter
	{
		internal abstract object OOt();

		internal abstract object ft();

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object V3y5AhuxUC(object o, int size)
		{
			throw new NotSupportedException();
		}
	}
}

namespace IoHelpers
{
	internal abstract class IBitStream
	{
		internal abstract long N62ydRTK55(uint length, long start);

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object SiUyC28WTw(object o, uint length)
		{
			throw new NotSupportedException();
		}
	}
}

namespace FLJxvaICEJ0pgyOKCM7
{
	internal abstract class Codec
	{
		internal abstract object qOcoC1h5ZK(byte[] data, int count);

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object wFyouDbXI9(object o)
		{
			throw new NotSupportedException();
		}
	}
}

namespace eOSEcJeTNYCcSWpx5B6
{
	internal enum FormatSettings
	{
	}
}
