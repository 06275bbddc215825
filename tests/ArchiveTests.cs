/*
 * xUnit tests that build zip files in a temp folder, through ZipFile or byte by byte. They drive
 * DynamicCallSites through Load, ExtractAll and ExtractAllWithOptions and record the events the
 * handlers receive. xUnit creates a new class instance per test, so each test gets its own folder
 * and test.zip, raw.zip and out never collide.
 */
using Bridge.Dynamic;
using CollectionHelpers;
using Interop;
using ParameterTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using TextHelpers;
using ValueHelpers;
using Xunit;

public class ArchiveTests
{
	private readonly string dir = Directory.CreateTempSubdirectory().FullName;

	private string MakeZip(params (string name, string text, CompressionLevel level)[] entries)
	{
		string path = Path.Combine(dir, "test.zip");
		using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
		{
			foreach ((string name, string text, CompressionLevel level) in entries)
			{
				using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name, level).Open()))
				{
					writer.Write(text);
				}
			}
		}
		return path;
	}

	// One stored item "raw.txt" whose header holds 0xFFFFFFFF sizes, with the given extra field.
	private string MakeRawZip(byte[] extra, byte[] data)
	{
		MemoryStream memory = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(memory);
		// Local header signature, then 14 zero bytes for version, flags, method 0 (Stored), time,
		// date and CRC. The two 0xFFFFFFFF values are the compressed and uncompressed sizes, which
		// tell a reader to take them from the Zip64 extra field.
		writer.Write(0x04034b50u);
		writer.Write(new byte[14]);
		writer.Write(uint.MaxValue);
		writer.Write(uint.MaxValue);
		writer.Write((ushort)7);
		writer.Write((ushort)extra.Length);
		writer.Write(Encoding.UTF8.GetBytes("raw.txt"));
		writer.Write(extra);
		writer.Write(data);
		string path = Path.Combine(dir, "raw.zip");
		File.WriteAllBytes(path, memory.ToArray());
		return path;
	}

	private string Out(string name)
	{
		return File.ReadAllText(Path.Combine(dir, "out", name));
	}

	[Fact]
	public void Load_ReadsStoredDeflatedAndRenamedDuplicatesInOrder()
	{
		// The second a.txt repeats a name; it is expected third, under a changed key that still
		// starts with a.txt.
		string zip = MakeZip(("a.txt", "one", CompressionLevel.NoCompression), ("b/c.txt", "two", CompressionLevel.Optimal), ("a.txt", "three", CompressionLevel.Optimal));
		List<(ChangeMode, int)> seen = new List<(ChangeMode, int)>();
		using DynamicCallSites archive = new DynamicCallSites(zip);
		archive.AddReadingHandler((sender, e) => seen.Add((e.Mode, e.Count)));
		archive.Load();

		List<CallForwarder> items = archive.ToList();
		Assert.Equal(new[] { "a.txt", "b/c.txt" }, items.Take(2).Select(item => item.key));
		Assert.StartsWith("a.txt", items[2].key);
		Assert.NotEqual("a.txt", items[2].key);
		Assert.Equal(DynamicResults.ConnectionSettings.Stored, items[0].method);
		Assert.Equal(DynamicResults.ConnectionSettings.Deflated, items[1].method);
		// Load raises Started with count 0, then After with the running count 1, 2, 3, then
		// Completed with 0.
		Assert.Equal(new[] { (ChangeMode.Started, 0), (ChangeMode.After, 1), (ChangeMode.After, 2), (ChangeMode.After, 3), (ChangeMode.Completed, 0) }, seen);
	}

	[Theory]
	[InlineData((int)ChangeMode.Started, 0)]
	[InlineData((int)ChangeMode.After, 1)]
	public void Load_CancelStopsReading(int cancelAt, int expected)
	{
		using DynamicCallSites archive = new DynamicCallSites(MakeZip(("a", "1", CompressionLevel.Optimal), ("b", "2", CompressionLevel.Optimal)));
		// Cancelling at Started leaves no items. Cancelling at the first After keeps the item just
		// read and stops before the second, so one remains.
		archive.AddReadingHandler((sender, e) => e.Cancel = (int)e.Mode == cancelAt);
		archive.Load();
		Assert.Equal(expected, archive.Count());
	}

	[Fact]
	public void Load_ReadsZip64SizesAndModifiedTime()
	{
		MemoryStream extra = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(extra);
		// Zip64 field: tag 1, 16 bytes holding the uncompressed and then the compressed size, both
		// 5.
		writer.Write((ushort)0x0001);
		writer.Write((ushort)16);
		writer.Write(5L);
		writer.Write(5L);
		// Extended timestamp field: 5 bytes, where flag 1 means only the modification time
		// follows, in Unix seconds; it must reach the extracted file's UTC write time asserted
		// below.
		writer.Write((ushort)0x5455);
		writer.Write((ushort)5);
		writer.Write((byte)1);
		writer.Write(1000000000);
		using (DynamicCallSites archive = new DynamicCallSites(MakeRawZip(extra.ToArray(), Encoding.UTF8.GetBytes("hello"))))
		{
			archive.Load();
			Assert.Equal(5, archive.Single().size);
			archive.ExtractAll(Path.Combine(dir, "out"));
		}
		Assert.Equal("hello", Out("raw.txt"));
		Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Path.Combine(dir, "out", "raw.txt")));
	}

	[Fact]
	public void Load_Zip64FieldTooShortThrows()
	{
		// Tag 1 declares only 8 bytes, but both header sizes are 0xFFFFFFFF and need 16, so Load
		// must throw ReaderException.
		byte[] extra = new byte[12];
		extra[0] = 1;
		extra[2] = 8;
		using DynamicCallSites archive = new DynamicCallSites(MakeRawZip(extra, new byte[0]));
		Assert.Throws<lEoPSHZs2TFVgMjq8pD.ReaderException>(archive.Load);
	}

	[Fact]
	public void ExtractAll_WritesEveryItemWithItsEvents()
	{
		// d/ is a directory item. It only creates a folder, so it gets Before and After but no
		// Writing or Progress.
		string zip = MakeZip(("d/", "", CompressionLevel.NoCompression), ("a.txt", "one", CompressionLevel.NoCompression), ("d/e/b.txt", "two", CompressionLevel.Optimal));
		List<string> seen = new List<string>();
		using DynamicCallSites archive = new DynamicCallSites(zip);
		archive.AddExtractingHandler((sender, e) => seen.Add(e.Mode + " " + e.Index + " " + e.Count + " " + e.Done + "/" + e.Total));
		archive.Load();
		archive.ExtractAll(Path.Combine(dir, "out"));

		Assert.True(Directory.Exists(Path.Combine(dir, "out", "d")));
		Assert.Equal("one", Out("a.txt"));
		Assert.Equal("two", Out("d/e/b.txt"));
		// Item events carry Index and Count (3 items). The file events Writing, Progress and
		// Written leave both at 0, and Progress gives Done/Total as 3/3 for each three-byte text.
		Assert.Equal(new[]
		{
			"Started 0 0 0/0", "Before 0 3 0/0", "After 0 3 0/0",
			"Before 1 3 0/0", "Writing 0 0 0/0", "Progress 0 0 3/3", "Written 0 0 0/0", "After 1 3 0/0",
			"Before 2 3 0/0", "Writing 0 0 0/0", "Progress 0 0 3/3", "Written 0 0 0/0", "After 2 3 0/0",
			"Completed 0 0 0/0"
		}, seen);
	}

	[Fact]
	public void ExtractAll_CancelStopsTheRun()
	{
		List<ChangeMode> seen = new List<ChangeMode>();
		using DynamicCallSites archive = new DynamicCallSites(MakeZip(("a", "1", CompressionLevel.Optimal), ("b", "2", CompressionLevel.Optimal)));
		archive.AddExtractingHandler((sender, e) =>
		{
			seen.Add(e.Mode);
			// Cancelling at the first Progress stops the whole run: b is never written and
			// Completed is never raised.
			e.Cancel = e.Mode == ChangeMode.Progress;
		});
		archive.Load();
		archive.ExtractAll(Path.Combine(dir, "out"));
		Assert.False(File.Exists(Path.Combine(dir, "out", "b")));
		Assert.DoesNotContain(ChangeMode.Completed, seen);
	}

	[Theory]
	[InlineData("Overwrite", false, "new")]
	[InlineData("Skip", false, "old")]
	[InlineData("Ask", true, "new")]
	[InlineData("Ask", false, "old")]
	public void ExtractAllWithOptions_HandlesExistingFiles(string option, bool removeOnAsk, string expected)
	{
		Settings.ApplyOptions options = Enum.Parse<Settings.ApplyOptions>(option);
		string file = Path.Combine(dir, "out", "a.txt");
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		File.WriteAllText(file, "old");
		bool asked = false;
		using DynamicCallSites archive = new DynamicCallSites(MakeZip(("a.txt", "new", CompressionLevel.Optimal)));
		archive.AddExtractingHandler((sender, e) =>
		{
			// Only the Ask option is expected to raise Exists. Deleting the file there lets "new"
			// be written; leaving it keeps "old".
			if (e.Mode == ChangeMode.Exists && e.Key == file)
			{
				asked = true;
				if (removeOnAsk)
				{
					File.Delete(e.Key);
				}
			}
		});
		archive.Load();
		archive.ExtractAllWithOptions(Path.Combine(dir, "out"), options);
		Assert.Equal(expected, File.ReadAllText(file));
		Assert.Equal(options == Settings.ApplyOptions.Ask, asked);
	}

	[Fact]
	public void ExtractAll_ThrowsWhereTheFileExists()
	{
		// ExtractAll without an option treats an existing file as Throw: it raises IOException and
		// keeps the old content.
		File.WriteAllText(Path.Combine(dir, "a.txt"), "old");
		using DynamicCallSites archive = new DynamicCallSites(MakeZip(("a.txt", "new", CompressionLevel.Optimal)));
		archive.Load();
		Assert.Throws<IOException>(() => archive.ExtractAll(dir));
		Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "a.txt")));
	}

	[Fact]
	public void ExtractAll_ReportsErrorsAndGoesOnOnlyWhenFlagged()
	{
		string zip = MakeZip(("a.txt", "one", CompressionLevel.Optimal), ("b.txt", "two", CompressionLevel.Optimal));
		// A folder named a.txt makes writing that item fail. Without an error handler, the run
		// stops before b.txt.
		Directory.CreateDirectory(Path.Combine(dir, "out", "a.txt"));
		List<ClosedEventArgs> errors = new List<ClosedEventArgs>();
		using (DynamicCallSites archive = new DynamicCallSites(zip))
		{
			archive.Load();
			Assert.Throws<UnauthorizedAccessException>(() => archive.ExtractAll(Path.Combine(dir, "out")));
			Assert.False(File.Exists(Path.Combine(dir, "out", "b.txt")));

			// Once a handler sets Cancel, the failure is reported once with the archive path, the
			// item and the exception, and b.txt is still written.
			archive.AddErrorRaisedHandler((sender, e) =>
			{
				errors.Add(e);
				e.Cancel = true;
			});
			archive.ExtractAll(Path.Combine(dir, "out"));
		}
		Assert.Equal("two", Out("b.txt"));
		ClosedEventArgs error = Assert.Single(errors);
		Assert.Equal(zip, error.Source);
		Assert.Equal("a.txt", error.Target.key);
		Assert.NotNull(error.Error);
	}

	[Fact]
	public void RaiseError_HandlerRemovedWhileAnotherRaiseWaitsForTheLock()
	{
		Exception failure = null;
		using (DynamicCallSites archive = new DynamicCallSites(MakeZip(("a.txt", "one", CompressionLevel.Optimal))))
		{
			// The first raise starts this thread from inside its handler and waits until the
			// thread blocks, taken as waiting for the lock. It then removes the handler; the
			// second raise must not throw.
			Thread second = new Thread(() =>
			{
				try { archive.RaiseErrorLocked(null, new IOException()); }
				catch (Exception e) { failure = e; }
			});
			EventHandler<ClosedEventArgs> onError = null;
			onError = (sender, e) =>
			{
				// If the second raise still reaches this handler, returning avoids starting the
				// running thread again, which would throw ThreadStateException.
				if (Thread.CurrentThread == second)
				{
					return;
				}
				second.Start();
				while ((second.ThreadState & ThreadState.WaitSleepJoin) == 0)
				{
					Thread.Sleep(1);
				}
				archive.RemoveErrorRaisedHandler(onError);
			};
			archive.AddErrorRaisedHandler(onError);
			archive.RaiseErrorLocked(null, new IOException());
			second.Join();
		}
		Assert.Null(failure);
	}

	[Fact]
	public void Handlers_RemovedOnesAreNotCalled_AndDisposeClosesTheFile()
	{
		int calls = 0;
		EventHandler<ValueHelpers.ItemEventArgs> onRead = (sender, e) => calls++;
		EventHandler<CollectionOps> onExtracting = (sender, e) => calls++;
		EventHandler<ClosedEventArgs> onError = (sender, e) => e.Cancel = true;
		Directory.CreateDirectory(Path.Combine(dir, "out", "a.txt"));
		DynamicCallSites archive = new DynamicCallSites(MakeZip(("a.txt", "one", CompressionLevel.Optimal)));
		archive.AddReadingHandler(onRead);
		archive.AddExtractingHandler(onExtracting);
		archive.AddErrorRaisedHandler(onError);
		// With every handler removed before Load, nothing counts calls and nothing cancels the
		// error, so extraction throws.
		archive.RemoveReadingHandler(onRead);
		archive.RemoveExtractingHandler(onExtracting);
		archive.RemoveErrorRaisedHandler(onError);
		archive.Load();
		Assert.Throws<UnauthorizedAccessException>(() => archive.ExtractAll(Path.Combine(dir, "out")));
		Assert.Equal(0, calls);

		archive.Dispose();
		// After Dispose the stream can no longer read, so the file is closed.
		Assert.False(archive.GetStream().CanRead);
	}

	[Fact]
	public void Main_TakesTheArchiveOutOrPrintsTheUsage()
	{
		string zip = MakeZip(("a.txt", "one", CompressionLevel.Optimal));
		// Exit code 0 after extracting; 1 both for no arguments and for an option name that
		// ApplyOptions lacks.
		Assert.Equal(0, Program.Main(new[] { zip, Path.Combine(dir, "out") }));
		Assert.Equal("one", Out("a.txt"));
		Assert.Equal(1, Program.Main(new string[0]));
		Assert.Equal(1, Program.Main(new[] { zip, dir, "Sometimes" }));
	}
}
