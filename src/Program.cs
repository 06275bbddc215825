/*
 * Command-line entry point. It opens the archive named by the first argument, hooks three console
 * handlers and loads the archive. It then extracts every item into the folder given second, using
 * the existing-file option from the third argument when one is given. The error handler prints in
 * red and cancels, so a failing item does not stop the run.
 */
using Bridge.Dynamic;
using Interop;
using System;
using System.IO;
using System.Runtime.CompilerServices;

internal static class Program
{
	/// <summary>
	/// Program &lt;archive&gt; &lt;folder&gt; [Throw|Overwrite|Skip|Ask]: reads the archive and takes
	/// every item out into the folder.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static int Main(string[] args)
	{
		// Enum.IsDefined matches names exactly and is case-sensitive, so "overwrite" or
		// "Sometimes" gives the usage and exit code 1.
		if (args.Length < 2 || (args.Length > 2 && !Enum.IsDefined(typeof(Settings.ApplyOptions), args[2])))
		{
			CallForwarder.WriteLineFormatted("usage: Program <archive.zip> <folder> [Throw|Overwrite|Skip|Ask]", new object[0]);
			return 1;
		}
		using (DynamicCallSites archive = new DynamicCallSites(args[0]))
		{
			archive.AddReadingHandler(OnReading);
			archive.AddExtractingHandler(OnExtracting);
			archive.AddErrorRaisedHandler(OnError);
			archive.Load();
			if (args.Length > 2)
			{
				archive.ExtractAllWithOptions(args[1], Enum.Parse<Settings.ApplyOptions>(args[2]));
			}
			else
			{
				archive.ExtractAll(args[1]);
			}
		}
		return 0;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void OnReading(object sender, ValueHelpers.ItemEventArgs e)
	{
		if (e.Mode == ParameterTypes.ChangeMode.After)
		{
			CallForwarder.WriteLineFormatted("read {0} ({1} bytes)", new object[] { e.Target.key, e.Target.size });
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void OnExtracting(object sender, CollectionHelpers.CollectionOps e)
	{
		if (e.Mode == ParameterTypes.ChangeMode.Written)
		{
			CallForwarder.WriteLineFormatted("wrote {0}", new object[] { e.Key });
		}
		else if (e.Mode == ParameterTypes.ChangeMode.Exists)
		{
			CallForwarder.WriteFormatted("{0} exists, overwrite? [y/N] ", e.Key);
			if (string.Equals(Console.ReadLine(), "y", StringComparison.OrdinalIgnoreCase))
			{
				// Deleting the file here lets the Ask run write the new content; any answer but y
				// keeps the old file.
				File.Delete(e.Key);
			}
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void OnError(object sender, TextHelpers.ClosedEventArgs e)
	{
		CallForwarder.SetForegroundColor(ConsoleColor.Red);
		CallForwarder.WriteLineFormatted("error {0}: {1}", new object[] { e.Target.key, e.Error.Message });
		CallForwarder.ResetConsoleColor();
		// Cancel makes the run skip this item and go on instead of throwing.
		e.Cancel = true;
	}
}
