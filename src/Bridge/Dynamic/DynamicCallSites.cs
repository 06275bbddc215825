/*
 * Wraps a file opened for reading at construction and the items read from it into a dictionary
 * keyed by name, and raises reading, extracting and error events as it goes. Load pulls items from
 * the stream with CallForwarder.Read until it returns null or a reading handler cancels.
 * ExtractAll or ExtractAllWithOptions then passes each stored item the folder and the current
 * options. Handlers are added and removed with compare-and-swap loops, and each raise method reads
 * its delegate field once, calls it, then checks the args' Cancel flag. None of the three
 * cancellation flags is ever reset, so Load must run before extraction and a cancelled instance
 * stays cancelled.
 */
using Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Bridge.Dynamic
{
	internal sealed partial class DynamicCallSites : IEnumerable<CallForwarder>, IEnumerable, IDisposable
	{
		/// <summary>
		/// Lock-free unsubscribe from Extracting. Delegates are immutable, so each pass builds a
		/// new list and stores it only if the field still holds the snapshot. If another thread
		/// changed the field meanwhile, the loop retries with the fresh value.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void RemoveExtractingHandler(EventHandler<CollectionHelpers.CollectionOps> handler)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = extracting;
			EventHandler<CollectionHelpers.CollectionOps> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				// Delegate.Remove returns the same list when the handler is not in it, so removing
				// a handler that was never added ends the loop on its first pass with no change.
				EventHandler<CollectionHelpers.CollectionOps> value = (EventHandler<CollectionHelpers.CollectionOps>)Delegate.Remove(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref extracting, value, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}

		/// <summary>
		/// ExtractItems raises this twice per item, with before true ahead of Extract and false
		/// after it. Index is the item's zero-based position and the count is the total of stored
		/// items, so the third of five items gives index 2 and count 5.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaiseExtractingItem(int index, bool before, CallForwarder target, string folder)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = extracting;
			if (eventHandler != null)
			{
				CollectionHelpers.CollectionOps e = new CollectionHelpers.CollectionOps(GetSource(), before, GetDictionaryCount(items), index, target, folder);
				eventHandler(this, e);
				// The flag is only set here, never cleared, so once any handler flags an event,
				// extractingCancelled stays true.
				if (IsCancelled(e))
				{
					extractingCancelled = true;
				}
			}
		}

		/// <summary>
		/// Done and total pass through unchanged. The return is the sticky flag, so a caller sees
		/// true when any earlier extracting handler cancelled, even if this one did not.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal bool RaiseExtractingProgress(CallForwarder target, long done, long total)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = extracting;
			if (eventHandler != null)
			{
				CollectionHelpers.CollectionOps e = (CollectionHelpers.CollectionOps)CreateProgress(GetSource(), target, done, total);
				eventHandler(this, e);
				if (IsCancelled(e))
				{
					extractingCancelled = true;
				}
			}
			return extractingCancelled;
		}

		/// <summary>
		/// Builds the Writing args when before is true and the Written args otherwise; both carry
		/// the path as Key.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal bool RaiseExtractingWrite(CallForwarder target, string path, bool before)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = extracting;
			if (eventHandler != null)
			{
				CollectionHelpers.CollectionOps e = (!before) ? (CollectionHelpers.CollectionOps)CreateWritten(GetSource(), target, path) : (CollectionHelpers.CollectionOps)CreateWriting(GetSource(), target, path);
				eventHandler(this, e);
				if (IsCancelled(e))
				{
					extractingCancelled = true;
				}
			}
			return extractingCancelled;
		}

		/// <summary>
		/// Like the progress and write events, this returns the sticky flag, so the caller can tell
		/// whether extraction has been cancelled by now.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal bool RaiseExtractingExists(CallForwarder target, string path)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = extracting;
			if (eventHandler != null)
			{
				CollectionHelpers.CollectionOps e = (CollectionHelpers.CollectionOps)CreateExists(GetSource(), target, path);
				eventHandler(this, e);
				if (IsCancelled(e))
				{
					extractingCancelled = true;
				}
			}
			return extractingCancelled;
		}

		/// <summary>
		/// The args are never checked here, so setting Cancel in a completed handler has no effect.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaiseExtractingCompleted(string folder)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = extracting;
			if (eventHandler != null)
			{
				CollectionHelpers.CollectionOps e = (CollectionHelpers.CollectionOps)CreateExtractingCompleted(GetSource(), folder);
				eventHandler(this, e);
			}
		}

		/// <summary>
		/// As with completed, Cancel is not read here, so a started handler cannot stop extraction
		/// before the first item.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaiseExtractingStarted(string folder)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = extracting;
			if (eventHandler != null)
			{
				CollectionHelpers.CollectionOps e = (CollectionHelpers.CollectionOps)CreateExtractingStarted(GetSource(), folder);
				eventHandler(this, e);
			}
		}

		/// <summary>
		/// Same compare-and-swap pattern as the extracting handlers. Delegate.Combine builds a new
		/// list, which is stored only if reading still holds the snapshot; when reading is null,
		/// Combine returns the handler itself.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void AddReadingHandler(EventHandler<ValueHelpers.ItemEventArgs> handler)
		{
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler = reading;
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<ValueHelpers.ItemEventArgs> value = (EventHandler<ValueHelpers.ItemEventArgs>)Delegate.Combine(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref reading, value, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void RemoveReadingHandler(EventHandler<ValueHelpers.ItemEventArgs> handler)
		{
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler = reading;
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<ValueHelpers.ItemEventArgs> value = (EventHandler<ValueHelpers.ItemEventArgs>)Delegate.Remove(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref reading, value, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}

		/// <summary>
		/// A handler that cancels here stops Load before any item is read, because the loop tests
		/// readingCancelled before each read.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaiseReadingStarted()
		{
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler = reading;
			if (eventHandler == null)
			{
				return;
			}
			ValueHelpers.ItemEventArgs e = (ValueHelpers.ItemEventArgs)CreateReadingStarted(GetSource());
			eventHandler(this, e);
			// A flagged event sets readingCancelled, which nothing here resets.
			if (!IsCancelled(e))
			{
				return;
			}
			readingCancelled = true;
		}

		/// <summary>
		/// Cancel is not read, so a completed handler cannot change any flag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaiseReadingCompleted()
		{
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler = reading;
			if (eventHandler == null)
			{
				return;
			}
			ValueHelpers.ItemEventArgs e = (ValueHelpers.ItemEventArgs)CreateReadingCompleted(GetSource());
			eventHandler(this, e);
		}

		/// <summary>
		/// Raised after the item is added, so the count already includes it: the first item read
		/// gives count 1.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void RaiseReadingItem(CallForwarder target)
		{
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler = reading;
			if (eventHandler != null)
			{
				ValueHelpers.ItemEventArgs e = (ValueHelpers.ItemEventArgs)CreateItemRead(GetSource(), target, GetDictionaryCount(items));
				eventHandler(this, e);
				if (IsCancelled(e))
				{
					readingCancelled = true;
				}
			}
		}

		/// <summary>
		/// Same retry loop as the other add methods, on the errorRaised field.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void AddErrorRaisedHandler(EventHandler<TextHelpers.ClosedEventArgs> handler)
		{
			EventHandler<TextHelpers.ClosedEventArgs> eventHandler = errorRaised;
			EventHandler<TextHelpers.ClosedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<TextHelpers.ClosedEventArgs> value = (EventHandler<TextHelpers.ClosedEventArgs>)Delegate.Combine(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref errorRaised, value, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void RemoveErrorRaisedHandler(EventHandler<TextHelpers.ClosedEventArgs> handler)
		{
			EventHandler<TextHelpers.ClosedEventArgs> eventHandler = errorRaised;
			EventHandler<TextHelpers.ClosedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<TextHelpers.ClosedEventArgs> value = (EventHandler<TextHelpers.ClosedEventArgs>)Delegate.Remove(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref errorRaised, value, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}

		/// <summary>
		/// Handlers run while the lock on errorLock is held, so error events are delivered one at a
		/// time. A handler that waits on another thread needing this lock would block.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal bool RaiseErrorLocked(CallForwarder target, Exception error)
		{
			// Read once, so a handler removed by another thread after the check is still called.
			EventHandler<TextHelpers.ClosedEventArgs> handler = errorRaised;
			if (handler != null)
			{
				lock (errorLock)
				{
					// Error args carry the full path from GetErrorSource, while every other event
					// carries only the file name.
					TextHelpers.ClosedEventArgs e = (TextHelpers.ClosedEventArgs)CreateError(GetErrorSource(), target, error);
					handler(this, e);
					if (IsCancelled(e))
					{
						errorHandled = true;
					}
				}
			}
			// Like the other raise methods, this returns the sticky errorHandled flag, which is true if
			// any earlier error was flagged.
			return errorHandled;
		}

		/// <summary>
		/// Runs with whatever options UseOptions last stored, or the field's default if it was
		/// never called.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ExtractAll(string folder)
		{
			ExtractItems(folder, true);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ExtractAllWithOptions(string folder, Settings.ApplyOptions options)
		{
			// Options are applied first so that ExtractItems runs with them in place.
			UseOptions(options);
			ExtractItems(folder, true);
		}

		private EventHandler<CollectionHelpers.CollectionOps> extracting;

		private EventHandler<ValueHelpers.ItemEventArgs> reading;

		private EventHandler<TextHelpers.ClosedEventArgs> errorRaised;

		/// <summary>
		/// Private, so only this class can lock it; RaiseErrorLocked is its only user here.
		/// </summary>
		private readonly object errorLock = new object();

		// The three flags are sticky: once a handler flags an event, its flag stays set.
		private bool extractingCancelled;

		private bool readingCancelled;

		private bool errorHandled;

		/// <summary>
		/// Filled only by Load, and read by extraction, enumeration and the counts passed to
		/// events.
		/// </summary>
		private readonly Dictionary<string, CallForwarder> items = new Dictionary<string, CallForwarder>();

		private readonly string path;

		/// <summary>
		/// Opened in the constructor and held until Dispose; Load reads from its current position.
		/// </summary>
		private readonly Stream stream;

		/// <summary>
		/// Stored by UseOptions and passed to each item's Extract.
		/// </summary>
		private Settings.ApplyOptions options;

		/// <summary>
		/// Opens the file at once, so a missing or unreadable path makes the constructor throw.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public DynamicCallSites(string path)
		{
			this.path = path;
			stream = File.OpenRead(path);
		}

		/// <summary>
		/// Closes only the stream; items, handlers and flags are left as they are.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Dispose()
		{
			stream.Dispose();
		}

		/// <summary>
		/// Enumerates the dictionary's values live, so running Load during enumeration makes the
		/// enumerator throw on its next move.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public IEnumerator<CallForwarder> GetEnumerator()
		{
			return items.Values.GetEnumerator();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void AddExtractingHandler(EventHandler<CollectionHelpers.CollectionOps> handler)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = extracting;
			EventHandler<CollectionHelpers.CollectionOps> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<CollectionHelpers.CollectionOps> value = (EventHandler<CollectionHelpers.CollectionOps>)Delegate.Combine(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref extracting, value, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}

		/// <summary>
		/// Reads every local file header from the stream's position on, keying each item by its
		/// name in archive order.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Load()
		{
			RaiseReadingStarted();
			CallForwarder item;
			// Once a handler cancels, no further item is read from the stream, yet the completed
			// event below still fires.
			while (!readingCancelled && (item = CallForwarder.Read(this, stream, items)) != null)
			{
				// Dictionary.Add throws on a key already present, so two items with the same key
				// end Load with an exception.
				items.Add(item.key, item);
				RaiseReadingItem(item);
			}
			RaiseReadingCompleted();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UseOptions(Settings.ApplyOptions options)
		{
			this.options = options;
		}

		/// <summary>
		/// Takes every item out into the folder, stopping once a handler has flagged an event.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ExtractItems(string folder, bool notify)
		{
			// Both public callers pass true; false would skip the started and completed events but
			// not the per-item ones.
			if (notify)
			{
				RaiseExtractingStarted(folder);
			}
			int index = 0;
			foreach (CallForwarder item in items.Values)
			{
				// Cancellation is checked only after both item events. A handler that cancels in
				// the before-event of index 1 still gets items 0 and 1 extracted and both
				// after-events raised, and then the loop stops.
				RaiseExtractingItem(index, true, item, folder);
				item.Extract(folder, options);
				RaiseExtractingItem(index, false, item, folder);
				index++;
				if (extractingCancelled)
				{
					break;
				}
			}
			// No completed event follows a cancel, so handlers then see Started with no matching
			// Completed.
			if (notify && !extractingCancelled)
			{
				RaiseExtractingCompleted(folder);
			}
		}

		/// <summary>
		/// Hands out the stream itself, so reading from it moves the same position Load reads from.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal Stream GetStream()
		{
			return stream;
		}

		/// <summary>
		/// Reports the name without folders, so a path of data/set.bin gives set.bin.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetSource()
		{
			return Path.GetFileName(path);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetErrorSource()
		{
			return path;
		}

		/// <summary>
		/// Takes object and casts it to the dictionary type, so any other object makes the cast
		/// throw InvalidCastException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetDictionaryCount(object o)
		{
			return ((Dictionary<string, CallForwarder>)o).Count;
		}

		/// <summary>
		/// Each args type passed here must derive from CancelEventArgs, or the cast throws.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool IsCancelled(object o)
		{
			return ((CancelEventArgs)o).Cancel;
		}

		/// <summary>
		/// The factories return object, and each raise method casts the result back to the args
		/// type it raises.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreateExtractingStarted(object source, object folder)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Started, Key = (string)folder };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreateExtractingCompleted(object source, object folder)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Completed, Key = (string)folder };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreateWriting(object source, object item, object path)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Writing, Target = (CallForwarder)item, Key = (string)path };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreateWritten(object source, object item, object path)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Written, Target = (CallForwarder)item, Key = (string)path };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreateProgress(object source, object item, long done, long total)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Progress, Target = (CallForwarder)item, Done = done, Total = total };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreateExists(object source, object item, object path)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Exists, Target = (CallForwarder)item, Key = (string)path };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreateReadingStarted(object source)
		{
			return new ValueHelpers.ItemEventArgs { Source = (string)source, Mode = ParameterTypes.ChangeMode.Started };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreateReadingCompleted(object source)
		{
			return new ValueHelpers.ItemEventArgs { Source = (string)source, Mode = ParameterTypes.ChangeMode.Completed };
		}

		/// <summary>
		/// Reading item events use the After mode, with Count set to the number of items stored
		/// when the event is raised.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreateItemRead(object source, object item, int count)
		{
			return new ValueHelpers.ItemEventArgs { Source = (string)source, Mode = ParameterTypes.ChangeMode.After, Target = (CallForwarder)item, Count = count };
		}

		/// <summary>
		/// Unlike the other factories, this sets no Mode on the args.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreateError(object source, object item, object error)
		{
			return new TextHelpers.ClosedEventArgs { Source = (string)source, Target = (CallForwarder)item, Error = (Exception)error };
		}
	}
}
