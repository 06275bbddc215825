/*
 * Reads ZIP local file headers from an archive stream and extracts each item to disk. Read parses
 * the fixed 30-byte header, the name and the extra field. It takes 64-bit sizes from the 0x0001
 * record and a modified time from the 0x5455 record, makes the key unique against the given
 * dictionary with RegexRewriter, records where the data starts and seeks past it. Extract later
 * positions the archive's shared stream at that offset, inflates Deflated data or copies other
 * data as is, and reports progress, existing-file, write and error events to the archive. The
 * small static methods each cast their first argument and forward one call, and much of the work
 * routes through them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Interop
{
	internal sealed partial class CallForwarder
	{
		/// <summary>
		/// Extract calls this to pick between a DeflateStream and the raw archive stream.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static DynamicResults.ConnectionSettings GetCompressionMethod(object o)
		{
			return ((CallForwarder)o).GetCompressionMethod();
		}

		/// <summary>
		/// A true result from the archive's progress handlers makes Extract's copy loop stop early.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool RaiseProgress(object o, object forwarder, long done, long total)
		{
			return ((Bridge.Dynamic.DynamicCallSites)o).RaiseExtractingProgress((CallForwarder)forwarder, done, total);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static long GetPosition(object o)
		{
			return ((HMHIUfe3JKcKmpNEGH4.Cursor)o).b67();
		}

		/// <summary>
		/// Both readers treat the return value as the count of bytes read. Read takes fewer than 30
		/// as no header, and Extract takes 0 as the data ending too soon.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CopyBlock(object o, object target, int offset, int count, object state)
		{
			return RuntimeHelpers.BlockCopier.ReadBlock(o, target, offset, count, state);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InvokeWithStream(object o, object name, object stream)
		{
			((HCcrIxZX8rQPaGEVFSJ.Uploader)o).Invoke((string)name, (Stream)stream);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void FlushStream(object o)
		{
			((Stream)o).Flush();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static long ReadCount(object o)
		{
			return ((T5JAgkZ7Kvo7jhdwcr2.Counter)o).fk();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object TakeNext(object o)
		{
			return ((lD7tPLZzPnqTrducqcj.IArchiveWriter)o).OOt();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetStreamLength(object o, long value)
		{
			((Stream)o).SetLength(value);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetPosition(object o, long position)
		{
			((T5JAgkZ7Kvo7jhdwcr2.Counter)o).rpu5OALbsO(position);
		}

		/// <summary>
		/// Delegates to WriteUInt16, so the result is the index just past the two bytes written.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int EncodeChunk(object o, int index, ushort value)
		{
			return WriteUInt16(o, index, value);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetArchiveStream(object o)
		{
			return ((Bridge.Dynamic.DynamicCallSites)o).GetStream();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ReadSlice(object o, uint length)
		{
			return IoHelpers.IBitStream.SiUyC28WTw(o, length);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static long GetTicks(object o)
		{
			return ((xcBTe0IuYxpqIL4GaJ3.IRecordSource)o).dlO();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetState(object o)
		{
			return ((xcBTe0IuYxpqIL4GaJ3.IRecordSource)o).vm2();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static eOSEcJeTNYCcSWpx5B6.FormatSettings GetStatus(object o)
		{
			return ((xcBTe0IuYxpqIL4GaJ3.IRecordSource)o).fX4();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Attach(object o, object releaser)
		{
			((xcBTe0IuYxpqIL4GaJ3.IRecordSource)o).hh((ResourceTypes.IResourceReleaser)releaser);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetIndex(object o)
		{
			return ((xcBTe0IuYxpqIL4GaJ3.IRecordSource)o).hi();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Advance(object o, int count)
		{
			((ResourceTypes.IResourceReleaser)o).du(count);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetCount(object o)
		{
			return ((xcBTe0IuYxpqIL4GaJ3.IRecordSource)o).Q7M();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetCount(object o, int count)
		{
			((ResourceTypes.IResourceReleaser)o).s58(count);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void BindStream(object o, object stream)
		{
			((ResourceTypes.IResourceReleaser)o).tcZIUxlrHW((Stream)stream);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Reserve(object o, int size)
		{
			((Js2FgbeMS1RkYGyLv50.Sink)o).dc(size);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Commit(object o, eOSEcJeTNYCcSWpx5B6.FormatSettings settings)
		{
			((Js2FgbeMS1RkYGyLv50.Sink)o).SuF(settings);
		}

		/// <summary>
		/// A true result means a handler flagged the exception, and Extract then swallows it
		/// instead of rethrowing.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool ReportFailure(object o, object forwarder, object exception)
		{
			return ((Bridge.Dynamic.DynamicCallSites)o).RaiseErrorLocked((CallForwarder)forwarder, (Exception)exception);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static long ComputeOffset(object o, uint length, long start)
		{
			return ((IoHelpers.IBitStream)o).N62ydRTK55(length, start);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object Unwrap(object o)
		{
			return FLJxvaICEJ0pgyOKCM7.Codec.wFyouDbXI9(o);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void FillRandom(object o, object buffer)
		{
			((Random)o).NextBytes((byte[])buffer);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object TransformBlock(object o, object data, int count)
		{
			return ((FLJxvaICEJ0pgyOKCM7.Codec)o).qOcoC1h5ZK((byte[])data, count);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object Wrap(object o, int size)
		{
			return lD7tPLZzPnqTrducqcj.IArchiveWriter.V3y5AhuxUC(o, size);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object Fetch(object o)
		{
			return ((lD7tPLZzPnqTrducqcj.IArchiveWriter)o).ft();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ParameterTypes.ChangeMode GetSnapshot(object o)
		{
			return ((xcBTe0IuYxpqIL4GaJ3.IRecordSource)o).k7I();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static long GetSize(object o)
		{
			return ((T5JAgkZ7Kvo7jhdwcr2.Counter)o).j2m();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetCurrentThread()
		{
			return Thread.CurrentThread;
		}

		/// <summary>
		/// These console forwarders change process-wide console state. ResetConsoleColor puts the
		/// colours back to their defaults.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetForegroundColor(ConsoleColor color)
		{
			Console.ForegroundColor = color;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteFormatted(object format, object arg)
		{
			Console.Write((string)format, arg);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteLineFormatted(object o, object args)
		{
			Console.WriteLine((string)o, (object[])args);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ResetConsoleColor()
		{
			Console.ResetColor();
		}

		/// <summary>
		/// Monitor.Exit throws SynchronizationLockException unless the calling thread holds the
		/// lock on obj.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ExitLock(object obj)
		{
			Monitor.Exit(obj);
		}

		/// <summary>
		/// The item's name in the archive, unique within it.
		/// </summary>
		internal string key;

		/// <summary>
		/// The owner whose stream Extract reads and whose handlers get the progress, write, exists
		/// and error events; set by Read.
		/// </summary>
		internal Bridge.Dynamic.DynamicCallSites archive;

		/// <summary>
		/// Compression method, taken from header bytes 8 and 9; Extract inflates only the Deflated
		/// value.
		/// </summary>
		internal DynamicResults.ConnectionSettings method;

		/// <summary>
		/// Taken from header offset 18, or from the 0x0001 record when that holds 0xFFFFFFFF. Read
		/// seeks forward by exactly this many bytes to reach the next header.
		/// </summary>
		internal long compressedSize;

		/// <summary>
		/// Uncompressed size from header offset 22, or from the 0x0001 record; Extract copies
		/// exactly this many bytes unless a progress handler stops it.
		/// </summary>
		internal long size;

		/// <summary>
		/// Where the item's data starts in the archive.
		/// </summary>
		internal long offset;

		/// <summary>
		/// The modified time of the header's 0x5455 field, null where it has none.
		/// </summary>
		internal DateTime? modified;

		/// <summary>
		/// Writes low byte first. For example, value 0x1234 at index 5 stores 0x34 at 5 and 0x12 at
		/// 6 and returns 7; index + 1 must lie inside the array.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int WriteUInt16(object o, int index, ushort value)
		{
			((byte[])o)[index] = (byte)value;
			((byte[])o)[index + 1] = (byte)(value >> 8);
			return index + 2;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal DynamicResults.ConnectionSettings GetCompressionMethod()
		{
			return method;
		}

		/// <summary>
		/// Reads the local file header at the stream's position and leaves the stream after the
		/// item's data. Returns null where no local file header starts there.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static CallForwarder Read(Bridge.Dynamic.DynamicCallSites archive, Stream stream, Dictionary<string, CallForwarder> items)
		{
			// Taken before anything is read, so the 64-bit reader's error message can name where
			// this header began.
			long position = stream.Position;
			byte[] header = new byte[30];
			// Fewer than 30 bytes, or a first field other than the local header signature, ends
			// reading with null.
			if (CopyBlock(stream, header, 0, header.Length, null) < header.Length || BitConverter.ToUInt32(header, 0) != 0x04034b50)
			{
				return null;
			}
			// Name length sits at offset 26 and extra field length at offset 28, so each can be 0
			// to 65535 bytes.
			byte[] name = new byte[BitConverter.ToUInt16(header, 26)];
			byte[] extra = new byte[BitConverter.ToUInt16(header, 28)];
			CopyBlock(stream, name, 0, name.Length, null);
			CopyBlock(stream, extra, 0, extra.Length, null);
			CallForwarder item = new CallForwarder();
			item.archive = archive;
			// The 32-bit size fields cap at 4,294,967,295; the value 0xFFFFFFFF means the real
			// size is in the 0x0001 record.
			item.method = (DynamicResults.ConnectionSettings)BitConverter.ToUInt16(header, 8);
			item.compressedSize = BitConverter.ToUInt32(header, 18);
			item.size = BitConverter.ToUInt32(header, 22);
			// Each record is a 2-byte id, a 2-byte length and that many data bytes, so i steps by
			// 4 plus the length. For example, a 0x5455 record with length 5 at i = 0 moves i to 9,
			// and the loop ends once fewer than 4 bytes remain.
			for (int i = 0; i + 4 <= extra.Length; i += 4 + BitConverter.ToUInt16(extra, i + 2))
			{
				ushort id = BitConverter.ToUInt16(extra, i);
				int length = BitConverter.ToUInt16(extra, i + 2);
				// The ZIP64 record lists the uncompressed size first and then the compressed size.
				// Each is read only when its header field holds 0xFFFFFFFF, so the reader stays in
				// step with the record's layout.
				if (id == 0x0001)
				{
					Int64Reader reader = new Int64Reader();
					reader.Buffer = extra;
					reader.Offset = i + 4;
					reader.Remaining = length;
					reader.Position = position;
					if (item.size == 0xFFFFFFFF)
					{
						item.size = reader.ReadInt64();
					}
					if (item.compressedSize == 0xFFFFFFFF)
					{
						item.compressedSize = reader.ReadInt64();
					}
				}
				else if (id == 0x5455 && length > 0 && (extra[i + 4] & 1) != 0)
				{
					DateTimeReader reader = new DateTimeReader();
					reader.Buffer = extra;
					reader.Offset = i + 5;
					reader.Remaining = length - 1;
					item.modified = reader.ReadDateTime();
				}
			}
			// The raw name bytes are decoded as UTF-8 whatever the header's flags say.
			item.key = Encoding.UTF8.GetString(name);
			// Read never adds the item to items, so the caller has to, or later duplicates will
			// not be found. The counter is reset so each name gets up to 25 rewrite attempts
			// before RewriteText throws.
			if (items.ContainsKey(item.key))
			{
				RegexRewriter.ResetCounter();
				while (items.ContainsKey(item.key))
				{
					item.key = RegexRewriter.RewriteText(item.key);
				}
			}
			// Data starts right after the name and extra field. Seek needs a seekable stream.
			item.offset = stream.Position;
			stream.Seek(item.compressedSize, SeekOrigin.Current);
			return item;
		}

		/// <summary>
		/// Takes the item out into folder, its file being folder plus key; a key ending in '/'
		/// only makes the folder. An exception goes to the archive's ErrorRaised handlers and
		/// is thrown again unless one of them flagged it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void Extract(string folder, Settings.ApplyOptions options)
		{
			// A key ending in '/' names a folder entry, and only the folder is created.
			string path = Path.Combine(folder, key);
			try
			{
				if (key.EndsWith("/"))
				{
					Directory.CreateDirectory(path);
					return;
				}
				// ApplyOptions values other than Throw, Skip and Ask fall through, and the
				// existing file is overwritten. With Ask, the file is skipped if it still exists
				// after the handlers run, so a handler has to delete it for extraction to go
				// ahead.
				if (File.Exists(path))
				{
					if (options == Settings.ApplyOptions.Throw)
					{
						throw new IOException("The file exists: " + path);
					}
					if (options == Settings.ApplyOptions.Skip)
					{
						return;
					}
					if (options == Settings.ApplyOptions.Ask)
					{
						archive.RaiseExtractingExists(this, path);
						if (File.Exists(path))
						{
							return;
						}
					}
				}
				// The call passing true comes before anything is written, and a true result
				// cancels this item. The call passing false after the copy only reports that the
				// file is done.
				if (archive.RaiseExtractingWrite(this, path, true))
				{
					return;
				}
				// Creates the item's parent folders, which a key like "a/b/c.txt" needs when no
				// folder entries came first.
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				Stream stream = (Stream)GetArchiveStream(archive);
				// The stream is shared by every item of the archive, so each extraction sets its
				// own position first.
				stream.Position = offset;
				// The archive's own stream stays open: only the DeflateStream over it is disposed.
				using (DeflateStream deflate = GetCompressionMethod(this) == DynamicResults.ConnectionSettings.Deflated ? new DeflateStream(stream, CompressionMode.Decompress, true) : null)
				using (FileStream output = File.Create(path))
				{
					// deflate is null for methods other than Deflated, and then bytes are copied
					// straight from the archive.
					Stream input = deflate ?? stream;
					// Each read asks for at most the bytes still owed, so stored data never runs
					// into the next header. For example, size 100000 reads 81920 and then 18080.
					byte[] buffer = new byte[81920];
					long done = 0;
					while (done < size)
					{
						int read = CopyBlock(input, buffer, 0, (int)Math.Min(buffer.Length, size - done), null);
						// Zero bytes before size is reached means the data ended early; the key is
						// the exception message.
						if (read == 0)
						{
							throw new EndOfStreamException(key);
						}
						output.Write(buffer, 0, read);
						done += read;
						// On a break the partial file stays on disk, and the timestamp and the
						// closing write event still follow.
						if (RaiseProgress(archive, this, done, size))
						{
							break;
						}
					}
				}
				// Set only after the using block has closed the file, so no later write to it
				// changes the time.
				if (modified.HasValue)
				{
					File.SetLastWriteTimeUtc(path, modified.Value);
				}
				archive.RaiseExtractingWrite(this, path, false);
			}
			catch (Exception ex)
			{
				// A bare throw keeps the original stack trace when no handler flagged the error.
				if (!ReportFailure(archive, this, ex))
				{
					throw;
				}
			}
		}

		private sealed partial class RegexRewriter
		{
			/// <summary>
			/// Built once in the static constructor from a string table entry and shared by every
			/// call.
			/// </summary>
			private static object regex;

			/// <summary>
			/// Static, so it counts rewrites across calls until Read calls ResetCounter again.
			/// </summary>
			private static int rewriteCount;

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static void ResetCounter()
			{
				rewriteCount = 0;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static string RewriteText(object o)
			{
				rewriteCount++;
				// More than 25 calls since the last reset throw OverflowException, which stops
				// Read's loop.
				if (rewriteCount > 25)
				{
					throw new OverflowException((string)LookupString(535396));
				}
				int number = 1;
				int index = LastIndexOfText(o, LookupString(866));
				if (index != -1)
				{
					Match head = (Match)MatchRegex(regex, Slice(o, 0, index));
					if (IsSuccess(head))
					{
						// int.Parse throws if the capture is not a whole number or does not fit in
						// an int.
						number = ParseInt(GetCaptureValue(GetGroup(GetGroups(head), 1))) + 1;
						string replaced = (string)FormatText(LookupString(535464), number);
						o = ConcatThree(Slice(o, 0, GetCaptureIndex(head)), replaced, SkipPrefix(o, index));
					}
					else
					{
						string inserted = (string)FormatText(LookupString(535464), number);
						o = ConcatThree(Slice(o, 0, index), inserted, SkipPrefix(o, index));
					}
					return (string)o;
				}
				Match match = (Match)MatchRegex(regex, o);
				if (IsSuccess(match))
				{
					number = ParseInt(GetCaptureValue(GetGroup(GetGroups(match), 1))) + 1;
					string replaced = (string)FormatText(LookupString(535464), number);
					o = Concatenate(Slice(o, 0, GetCaptureIndex(match)), replaced);
				}
				else
				{
					string appended = (string)FormatText(LookupString(535464), number);
					o = Concatenate(o, appended);
				}
				return (string)o;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public RegexRewriter()
			{
				EnsureInitialized();
				InitializeInstance(this);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			static RegexRewriter()
			{
				EnsureInitialized();
				regex = new Regex((string)LookupString(535490));
				rewriteCount = 0;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object LookupString(int o)
			{
				return SF5WgLn1r4FgrqSDMTa.StringTable.GetString(o);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static int LastIndexOfText(object o, object value)
			{
				return ((string)o).LastIndexOf((string)value);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object MatchRegex(object o, object value)
			{
				return ((Regex)o).Match((string)value);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static bool IsSuccess(object o)
			{
				return ((Group)o).Success;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object GetGroups(object o)
			{
				return ((Match)o).Groups;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object GetGroup(object o, int i)
			{
				return ((GroupCollection)o)[i];
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object GetCaptureValue(object o)
			{
				return ((Capture)o).Value;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static int ParseInt(object o)
			{
				return int.Parse((string)o);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object FormatText(object o, object value)
			{
				return string.Format((string)o, value);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static int GetCaptureIndex(object o)
			{
				return ((Capture)o).Index;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object Slice(object o, int startIndex, int length)
			{
				return ((string)o).Substring(startIndex, length);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object Concatenate(object o, object value)
			{
				return string.Concat((string)o, (string)value);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object SkipPrefix(object o, int startIndex)
			{
				return ((string)o).Substring(startIndex);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object ConcatThree(object o, object value, object value2)
			{
				return string.Concat((string)o, (string)value, (string)value2);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static void EnsureInitialized()
			{
				LogHelpers.Bootstrap.Initialize();
			}
		}

		private sealed partial class Int64Reader
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			public Int64Reader()
			{
				Int64Reader.Initialize();
				InitializeInstance(this);
			}

			/// <summary>
			/// Each call takes 8 bytes from the window. For example, a 0x0001 record of length 8
			/// gives one value, and a second call throws ReaderException with the header position
			/// in its message.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal long ReadInt64()
			{
				if (this.Remaining < 8)
				{
					throw new lEoPSHZs2TFVgMjq8pD.ReaderException((string)FormatText(Int64Reader.LookupString(535526), this.Position));
				}
				long result = Int64Reader.ToInt64(this.Buffer, this.Offset);
				this.Offset += 8;
				this.Remaining -= 8;
				return result;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static void Initialize()
			{
				LogHelpers.Bootstrap.Initialize();
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object LookupString(int o)
			{
				return SF5WgLn1r4FgrqSDMTa.StringTable.GetString(o);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object FormatText(object o, object value)
			{
				return string.Format((string)o, value);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static long ToInt64(object o, int startIndex)
			{
				return BitConverter.ToInt64((byte[])o, startIndex);
			}

			/// <summary>
			/// Offset and Remaining mark the record's window in Buffer; ReadInt64 moves Offset on
			/// and shrinks Remaining by 8 per read.
			/// </summary>
			public int Remaining;

			/// <summary>
			/// Used only in the error message, where it gives the stream position of the header
			/// being read.
			/// </summary>
			public long Position;

			public object Buffer;

			public int Offset;
		}

		private sealed partial class DateTimeReader
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			public DateTimeReader()
			{
				DateTimeReader.Initialize();
				InitializeInstance(this);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal DateTime ReadDateTime()
			{
				// Reads a signed 32-bit count of seconds, and throws if fewer than four bytes of the
				// window remain.
				if (this.Remaining < 4)
				{
					throw new EndOfStreamException();
				}
				int seconds = DateTimeReader.ToInt32(this.Buffer, this.Offset);
				this.Offset += 4;
				this.Remaining -= 4;
				// The seconds are added to DateTime.UnixEpoch. For example, 90 gives that value plus 1
				// minute 30 seconds, and a negative count goes back before it. AddSeconds throws
				// ArgumentOutOfRangeException if the result falls outside DateTime's range.
				return DateTime.UnixEpoch.AddSeconds(seconds);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static void Initialize()
			{
				LogHelpers.Bootstrap.Initialize();
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static int ToInt32(object o, int startIndex)
			{
				return BitConverter.ToInt32((byte[])o, startIndex);
			}

			/// <summary>
			/// Offset starts after the flags byte, and Remaining is the record length minus that
			/// byte; each ReadDateTime moves Offset on and shrinks Remaining by 4.
			/// </summary>
			public object Buffer;

			public int Offset;

			public int Remaining;
		}

		private delegate T ValueFactory<T>();
	}
}
