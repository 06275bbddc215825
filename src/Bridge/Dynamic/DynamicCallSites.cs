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
		/// Lock-free unsubscribe from errorHandler. Delegates are immutable, so each pass builds a
		/// new list and stores it only if the field still holds the snapshot. If another thread
		/// changed the field meanwhile, the loop retries with the fresh value.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void RemoveItemAddedHandler(EventHandler<CollectionHelpers.CollectionOps> handler)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = errorHandler;
			EventHandler<CollectionHelpers.CollectionOps> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				// Delegate.Remove drops the last matching entry and leaves the list unchanged when
				// the handler is absent. It yields null once the list is empty.
				EventHandler<CollectionHelpers.CollectionOps> value = (EventHandler<CollectionHelpers.CollectionOps>)Delegate.Remove(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref errorHandler, value, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaiseItemAdded(int index, bool state, CallForwarder target, string key)
		{
			// The field is read once into a local, so a concurrent unsubscribe cannot make it null
			// between the check and the call.
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = errorHandler;
			if (eventHandler != null)
			{
				CollectionHelpers.CollectionOps e = new CollectionHelpers.CollectionOps(GetSource(), state, GetDictionaryCount(items), index, target, key);
				eventHandler(this, e);
				// The flag is only set here, never cleared, so once any handler flags an event,
				// isHandled stays true.
				if (IsCancelled(e))
				{
					isHandled = true;
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal bool RaiseItemAddedAt(CallForwarder target, long start, long end)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = errorHandler;
			if (eventHandler != null)
			{
				CollectionHelpers.CollectionOps e = (CollectionHelpers.CollectionOps)GetRangeValue(GetSource(), target, start, end);
				eventHandler(this, e);
				if (IsCancelled(e))
				{
					isHandled = true;
				}
			}
			// Returns the stored flag rather than this event's outcome. It is true if any earlier
			// event was flagged, and unchanged when no handler is subscribed.
			return isHandled;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal bool RaiseItemAddedByKey(CallForwarder target, string key, bool byName)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = errorHandler;
			if (eventHandler != null)
			{
				CollectionHelpers.CollectionOps e = (!byName) ? (CollectionHelpers.CollectionOps)GetKeyedValue(GetSource(), target, key) : (CollectionHelpers.CollectionOps)GetNamedValue(GetSource(), target, key);
				eventHandler(this, e);
				if (IsCancelled(e))
				{
					isHandled = true;
				}
			}
			return isHandled;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal bool RaiseItemAddedForKey(CallForwarder target, string key)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = errorHandler;
			EventHandler<CollectionHelpers.CollectionOps> eventHandler2 = eventHandler;
			if (eventHandler2 != null)
			{
				CollectionHelpers.CollectionOps e = (CollectionHelpers.CollectionOps)GetIndexedValue(GetSource(), target, key);
				eventHandler2(this, e);
				if (IsCancelled(e))
				{
					isHandled = true;
				}
			}
			return isHandled;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void NotifyItemAddedByName(string name)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = errorHandler;
			if (eventHandler != null)
			{
				// The outcome is not checked, so a handler flagging this event has no effect on
				// the collection.
				CollectionHelpers.CollectionOps e = (CollectionHelpers.CollectionOps)GetPairValue(GetSource(), name);
				eventHandler(this, e);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void NotifyItemAddedByValue(string value)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = errorHandler;
			if (eventHandler != null)
			{
				CollectionHelpers.CollectionOps e = (CollectionHelpers.CollectionOps)GetPairedItem(GetSource(), value);
				eventHandler(this, e);
			}
		}

		/// <summary>
		/// Same compare-and-swap retry as above. Delegate.Combine appends the handler, so
		/// subscribing it twice makes it run twice.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void AddItemRemovedHandler(EventHandler<ValueHelpers.ItemEventArgs> handler)
		{
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler = itemRemoved;
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<ValueHelpers.ItemEventArgs> value = (EventHandler<ValueHelpers.ItemEventArgs>)Delegate.Combine(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref itemRemoved, value, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void RemoveItemRemovedHandler(EventHandler<ValueHelpers.ItemEventArgs> handler)
		{
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler = itemRemoved;
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<ValueHelpers.ItemEventArgs> value = (EventHandler<ValueHelpers.ItemEventArgs>)Delegate.Remove(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref itemRemoved, value, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaiseCancelableItemRemoved()
		{
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler = itemRemoved;
			if (eventHandler == null)
			{
				return;
			}
			ValueHelpers.ItemEventArgs e = (ValueHelpers.ItemEventArgs)GetFirstValue(GetSource());
			eventHandler(this, e);
			// A flagged event sets hasChanges, which nothing here resets.
			if (!IsCancelled(e))
			{
				return;
			}
			hasChanges = true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaiseItemRemovedLater()
		{
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler = itemRemoved;
			if (eventHandler == null)
			{
				return;
			}
			ValueHelpers.ItemEventArgs e = (ValueHelpers.ItemEventArgs)GetLastValue(GetSource());
			eventHandler(this, e);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void RaiseItemRemoved(CallForwarder target)
		{
			EventHandler<ValueHelpers.ItemEventArgs> eventHandler = itemRemoved;
			if (eventHandler != null)
			{
				// The event carries the entry count at the moment it is raised.
				ValueHelpers.ItemEventArgs e = (ValueHelpers.ItemEventArgs)GetValueAtIndex(GetSource(), target, GetDictionaryCount(items));
				eventHandler(this, e);
				if (IsCancelled(e))
				{
					hasChanges = true;
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void AddErrorRaisedHandler(EventHandler<TextHelpers.ClosedEventArgs> handler)
		{
			EventHandler<TextHelpers.ClosedEventArgs> eventHandler = closedHandler;
			EventHandler<TextHelpers.ClosedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<TextHelpers.ClosedEventArgs> value = (EventHandler<TextHelpers.ClosedEventArgs>)Delegate.Combine(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref closedHandler, value, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public void RemoveErrorRaisedHandler(EventHandler<TextHelpers.ClosedEventArgs> handler)
		{
			EventHandler<TextHelpers.ClosedEventArgs> eventHandler = closedHandler;
			EventHandler<TextHelpers.ClosedEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<TextHelpers.ClosedEventArgs> value = (EventHandler<TextHelpers.ClosedEventArgs>)Delegate.Remove(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref closedHandler, value, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}

		/// <summary>
		/// Handlers run while the lock on context is held, so error events are delivered one at a
		/// time. A handler that waits on another thread needing this lock would block.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal bool RaiseErrorLocked(CallForwarder target, Exception error)
		{
			// Read once, so a handler removed by another thread after the check is still called.
			EventHandler<TextHelpers.ClosedEventArgs> handler = closedHandler;
			if (handler != null)
			{
				object obj = context;
				bool flag = default(bool);
				try
				{
					// The ref flag records whether the lock was actually taken, so the finally
					// block releases it only in that case.
					Monitor.Enter(obj, ref flag);
					TextHelpers.ClosedEventArgs e = (TextHelpers.ClosedEventArgs)GetFormattedValue(GetErrorSource(), target, error);
					handler(this, e);
					if (IsCancelled(e))
					{
						isBusy = true;
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(obj);
					}
				}
			}
			// Like the other raise methods, this returns the sticky isBusy flag, which is true if
			// any earlier error was flagged.
			return isBusy;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RemoveKey(string key)
		{
			RemoveEntry(key, true);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RemoveKeyWithOptions(string key, Settings.ApplyOptions options)
		{
			// Options are applied first so that RemoveEntry runs with them in place.
			UseOptions(options);
			RemoveEntry(key, true);
		}

		private EventHandler<CollectionHelpers.CollectionOps> errorHandler;

		private EventHandler<ValueHelpers.ItemEventArgs> itemRemoved;

		private EventHandler<TextHelpers.ClosedEventArgs> closedHandler;

		private readonly object context = new object();

		// The three flags are sticky: once a handler flags an event, its flag stays set.
		private bool isHandled;

		private bool hasChanges;

		private bool isBusy;

		private readonly Dictionary<string, CallForwarder> items = new Dictionary<string, CallForwarder>();

		private readonly string path;

		private readonly Stream stream;

		private Settings.ApplyOptions options;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public DynamicCallSites(string path)
		{
			this.path = path;
			stream = File.OpenRead(path);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Dispose()
		{
			stream.Dispose();
		}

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
		public void AddItemAddedHandler(EventHandler<CollectionHelpers.CollectionOps> handler)
		{
			EventHandler<CollectionHelpers.CollectionOps> eventHandler = errorHandler;
			EventHandler<CollectionHelpers.CollectionOps> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<CollectionHelpers.CollectionOps> value = (EventHandler<CollectionHelpers.CollectionOps>)Delegate.Combine(eventHandler2, handler);
				eventHandler = Interlocked.CompareExchange(ref errorHandler, value, eventHandler2);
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
			RaiseCancelableItemRemoved();
			CallForwarder item;
			while (!hasChanges && (item = CallForwarder.Read(this, stream, items)) != null)
			{
				items.Add(item.key, item);
				RaiseItemRemoved(item);
			}
			RaiseItemRemovedLater();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UseOptions(Settings.ApplyOptions options)
		{
			this.options = options;
		}

		/// <summary>
		/// Takes every item out into the folder key, stopping once a handler has flagged an event.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RemoveEntry(string key, bool notify)
		{
			if (notify)
			{
				NotifyItemAddedByValue(key);
			}
			int index = 0;
			foreach (CallForwarder item in items.Values)
			{
				RaiseItemAdded(index, true, item, key);
				item.Extract(key, options);
				RaiseItemAdded(index, false, item, key);
				index++;
				if (isHandled)
				{
					break;
				}
			}
			if (notify && !isHandled)
			{
				NotifyItemAddedByName(key);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal Stream GetStream()
		{
			return stream;
		}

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

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetDictionaryCount(object o)
		{
			return ((Dictionary<string, CallForwarder>)o).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool IsCancelled(object o)
		{
			return ((CancelEventArgs)o).Cancel;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetPairedItem(object source, object folder)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Started, Key = (string)folder };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetPairValue(object source, object folder)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Completed, Key = (string)folder };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetNamedValue(object source, object item, object path)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Writing, Target = (CallForwarder)item, Key = (string)path };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetKeyedValue(object source, object item, object path)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Written, Target = (CallForwarder)item, Key = (string)path };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetRangeValue(object source, object item, long done, long total)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Progress, Target = (CallForwarder)item, Start = done, End = total };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetIndexedValue(object source, object item, object path)
		{
			return new CollectionHelpers.CollectionOps { Source = (string)source, Mode = ParameterTypes.ChangeMode.Exists, Target = (CallForwarder)item, Key = (string)path };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetFirstValue(object source)
		{
			return new ValueHelpers.ItemEventArgs { Source = (string)source, Mode = ParameterTypes.ChangeMode.Started };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetLastValue(object source)
		{
			return new ValueHelpers.ItemEventArgs { Source = (string)source, Mode = ParameterTypes.ChangeMode.Completed };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetValueAtIndex(object source, object item, int count)
		{
			return new ValueHelpers.ItemEventArgs { Source = (string)source, Mode = ParameterTypes.ChangeMode.After, Target = (CallForwarder)item, Count = count };
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetFormattedValue(object source, object item, object error)
		{
			return new TextHelpers.ClosedEventArgs { Source = (string)source, Target = (CallForwarder)item, Error = (Exception)error };
		}
	}
}
