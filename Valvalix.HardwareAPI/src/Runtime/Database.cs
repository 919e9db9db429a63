/*
 * An in-memory keyed table with change notifications. Table keeps a dictionary behind a lock.
 * GetQueryHandle returns a QueryHandle that takes that lock when it is created and keeps it until
 * it is disposed, so only one thread at a time reads or changes the entries. Inserts, updates and
 * drops are checked against the table's optional validators, applied at once and logged. When the
 * handle is disposed, the log is raised as one event per change and then as a single QueryReport
 * before the lock is released. SynchronizationHandle subscribes to those reports and replays them
 * onto a copy of the entries supplied by the caller.
 */
namespace Valvalix.HardwareAPI.Runtime
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System;

    public class Database
    {
        /// <summary>
        /// These three exceptions are thrown by QueryHandle's Insert, Update and InsertOrUpdate
        /// when the matching validator returns false; the message uses the key's and value's
        /// ToString.
        /// </summary>
        public class InvalidKeyException<TKey> : Exception
        {
            public InvalidKeyException(TKey key) : base($"{key} is not a valid key.") { }
        }

        public class InvalidValueException<TValue> : Exception
        {
            public InvalidValueException(TValue value) : base($"{value} is not a valid value.") { }
        }

        public class InvalidEntryException<TKey, TValue> : Exception
        {
            public InvalidEntryException(TKey key, TValue value) : base($"({key}, {value}) is not a valid entry.") { }
        }

        public enum EventType
        {
            Insert,
            Update,
            Drop
        }

        /// <summary>
        /// The constructors are internal, so outside this assembly events are only received, never
        /// created.
        /// </summary>
        public abstract class Event<TKey>
        {
            public TKey key { get; }
            internal Event(TKey key)
            {
                this.key = key;
            }
        }

        public class InsertEvent<TKey, TValue> : Event<TKey>
        {
            public TValue value;

            internal InsertEvent(TKey key, TValue value) : base(key)
            {
                this.value = value;
            }
        }

        public class UpdateEvent<TKey, TValue> : Event<TKey>
        {
            /// <summary>
            /// oldValue lets a listener find and replace the pair that held the previous value.
            /// </summary>
            public TValue oldValue, newValue;
            internal UpdateEvent(TKey key, TValue oldValue, TValue newValue) : base(key)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }
        }

        public class DropEvent<TKey> : Event<TKey>
        {
            internal DropEvent(TKey key) : base(key) { }
        }

        /// <summary>
        /// The ordered changes from one disposed QueryHandle.
        /// </summary>
        public struct QueryReport<TKey, TValue>
        {
            public IReadOnlyCollection<Event<TKey>> events { get; }
            public bool isEmpty => events.Count == 0;
            /// <summary>
            /// A report with no events.
            /// </summary>
            public static QueryReport<TKey, TValue> None => new QueryReport<TKey, TValue>(Enumerable.Empty<Event<TKey>>());

            public QueryReport(IEnumerable<Event<TKey>> changes)
            {
                // Copies the changes into a new list, so the report keeps its events even after
                // the source queue is drained.
                this.events = new List<Event<TKey>>(changes).AsReadOnly();
            }
        }

        public class Table<TKey, TValue>
        {
            /// <summary>
            /// A null validator means no check on that part.
            /// </summary>
            internal Func<TKey, bool> keyValidator { get; }
            internal Func<TValue, bool> valueValidator { get; }
            internal Func<TKey, TValue, bool> entryValidator { get; }

            /// <summary>
            /// Guards only adding and removing handlers; the Raise methods read the event fields
            /// without this lock.
            /// </summary>
            private object m_EventsMutex;
            private event Action<QueryReport<TKey, TValue>> m_OnQuery;
            private event Action<InsertEvent<TKey, TValue>> m_OnInsert;
            private event Action<UpdateEvent<TKey, TValue>> m_OnUpdate;
            private event Action<DropEvent<TKey>> m_OnDrop;

            /// <summary>
            /// Custom accessors make subscribing and unsubscribing take m_EventsMutex.
            /// </summary>
            public event Action<QueryReport<TKey, TValue>> onQuery
            {
                add
                {
                    lock (m_EventsMutex) m_OnQuery += value;
                }

                remove
                {
                    lock (m_EventsMutex) m_OnQuery -= value;
                }
            }

            public event Action<InsertEvent<TKey, TValue>> onInsert
            {
                add
                {
                    lock (m_EventsMutex) m_OnInsert += value;
                }

                remove
                {
                    lock (m_EventsMutex) m_OnInsert -= value;
                }
            }

            public event Action<UpdateEvent<TKey, TValue>> onUpdate
            {
                add
                {
                    lock (m_EventsMutex) m_OnUpdate += value;
                }

                remove
                {
                    lock (m_EventsMutex) m_OnUpdate -= value;
                }
            }

            public event Action<DropEvent<TKey>> onDrop
            {
                add
                {
                    lock (m_EventsMutex) m_OnDrop += value;
                }

                remove
                {
                    lock (m_EventsMutex) m_OnDrop -= value;
                }
            }

            /// <summary>
            /// Private, so it is read and changed only through QueryHandle, which can reach it as a
            /// nested class.
            /// </summary>
            private Dictionary<TKey, TValue> m_Entries;
            /// <summary>
            /// Entered by each QueryHandle when it is created and exited when it is disposed.
            /// </summary>
            private object m_EntriesMutex;

            public Table(Func<TKey, bool> keyValidator = null, Func<TValue, bool> valueValidator = null, Func<TKey, TValue, bool> entryValidator = null)
            {
                m_EventsMutex = new object();
                m_Entries = new Dictionary<TKey, TValue>();
                m_EntriesMutex = new object();
                this.keyValidator = keyValidator;
                this.valueValidator = valueValidator;
                this.entryValidator = entryValidator;
            }

            /// <summary>
            /// Called from QueryHandle.PerformDispose; with no subscribers this is a no-op, and an
            /// exception from a handler propagates to the disposing handle.
            /// </summary>
            internal void RaiseOnInsert(InsertEvent<TKey, TValue> insertEvent)
            {
                m_OnInsert?.Invoke(insertEvent);
            }

            internal void RaiseOnUpdate(UpdateEvent<TKey, TValue> updateEvent)
            {
                m_OnUpdate?.Invoke(updateEvent);
            }

            internal void RaiseOnDrop(DropEvent<TKey> dropEvent)
            {
                m_OnDrop?.Invoke(dropEvent);
            }

            internal void RaiseOnQuery(QueryReport<TKey, TValue> report)
            {
                m_OnQuery?.Invoke(report);
            }

            /// <summary>
            /// Blocks while another thread holds a handle on this table; the same thread can open a
            /// further handle without blocking because Monitor locks are reentrant.
            /// </summary>
            public QueryHandle GetQueryHandle()
            {
                return new QueryHandle(this);
            }

            public class QueryHandle : Disposable, IEnumerable<KeyValuePair<TKey, TValue>>, IDictionary<TKey, TValue>
            {
                private Table<TKey, TValue> m_Table;
                /// <summary>
                /// Records this handle's changes in the order they were made; it is replayed when
                /// the handle is disposed.
                /// </summary>
                private Queue<Event<TKey>> m_EventLog;

                /// <summary>
                /// Returns the dictionary's live key view, so it reflects later changes and is no
                /// longer guarded once the handle is disposed.
                /// </summary>
                public IReadOnlyCollection<TKey> keys
                {
                    get
                    {
                        lock (disposedMutex)
                        {
                            ThrowIfDisposed();
                            return m_Table.m_Entries.Keys;
                        }
                    }
                }

                public IReadOnlyCollection<TValue> values
                {
                    get
                    {
                        lock (disposedMutex)
                        {
                            ThrowIfDisposed();
                            return m_Table.m_Entries.Values;
                        }
                    }
                }

                /// <summary>
                /// The explicit IDictionary views return the same live collections as keys and
                /// values.
                /// </summary>
                ICollection<TKey> IDictionary<TKey, TValue>.Keys
                {
                    get
                    {
                        lock (disposedMutex)
                        {
                            ThrowIfDisposed();
                            return m_Table.m_Entries.Keys;
                        }
                    }
                }

                ICollection<TValue> IDictionary<TKey, TValue>.Values
                {
                    get
                    {
                        lock (disposedMutex)
                        {
                            ThrowIfDisposed();
                            return m_Table.m_Entries.Values;
                        }
                    }
                }

                int ICollection<KeyValuePair<TKey, TValue>>.Count
                {
                    get
                    {
                        lock (disposedMutex)
                        {
                            ThrowIfDisposed();
                            return m_Table.m_Entries.Count;
                        }
                    }
                }

                bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
                {
                    get
                    {
                        lock (disposedMutex)
                        {
                            ThrowIfDisposed();
                            return false;
                        }
                    }
                }

                /// <summary>
                /// Getting a missing key throws KeyNotFoundException; setting goes through
                /// InsertOrUpdate, so it logs an insert or an update depending on whether the key
                /// exists.
                /// </summary>
                TValue IDictionary<TKey, TValue>.this[TKey key]
                {
                    get
                    {
                        lock (disposedMutex)
                        {
                            ThrowIfDisposed();
                            if (!Select(key, out TValue value))
                                throw new KeyNotFoundException();
                            return value;
                        }
                    }

                    set
                    {
                        lock (disposedMutex)
                        {
                            ThrowIfDisposed();
                            InsertOrUpdate(key, value);
                        }
                    }
                }

                internal QueryHandle(Table<TKey, TValue> table)
                {
                    m_Table = table;
                    m_EventLog = new Queue<Event<TKey>>();
                    // The table lock stays held until PerformDispose exits it; a Monitor lock
                    // belongs to the thread that took it, so the handle has to be disposed on the
                    // thread that created it, or Exit throws SynchronizationLockException.
                    System.Threading.Monitor.Enter(table.m_EntriesMutex);
                }

                /// <summary>
                /// Copies the current entries into entries and returns a handle that applies later
                /// reports to that copy. The copy is taken while this handle holds the table lock,
                /// so no other handle can change the table between the copy and the subscription.
                /// </summary>
                public SynchronizationHandle Synchronize(ref object mutex, ref ICollection<KeyValuePair<TKey, TValue>> entries)
                {
                    // A null or read-only collection is replaced by a new list; otherwise the
                    // caller's collection is cleared and refilled in place.
                    if (entries == null || entries.IsReadOnly)
                        entries = new List<KeyValuePair<TKey, TValue>>(m_Table.m_Entries);
                    else
                    {
                        entries.Clear();
                        foreach (var entry in m_Table.m_Entries)
                            entries.Add(entry);
                    }

                    // A null mutex is replaced by a new object and passed back through the ref, so
                    // the caller can lock the same object while reading the copy.
                    if (mutex == null)
                        mutex = new object();

                    return new SynchronizationHandle(m_Table, mutex, entries);
                }

                /// <summary>
                /// Runs the key, value and entry validators in that order, throws if the key is
                /// missing, and otherwise logs the old and new values; for example, if a holds 1,
                /// Update(a, 2) logs Update(a, 1, 2).
                /// </summary>
                public void Update(TKey key, TValue newValue)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        // This comparison is true only when a validator is set and returns false;
                        // a null validator gives null and passes.
                        if (m_Table.keyValidator?.Invoke(key) == false)
                            throw new InvalidKeyException<TKey>(key);
                        if (m_Table.valueValidator?.Invoke(newValue) == false)
                            throw new InvalidValueException<TValue>(newValue);
                        if (m_Table.entryValidator?.Invoke(key, newValue) == false)
                            throw new InvalidEntryException<TKey, TValue>(key, newValue);

                        if (m_Table.m_Entries.TryGetValue(key, out TValue oldValue))
                        {
                            m_Table.m_Entries[key] = newValue;
                            m_EventLog.Enqueue(new UpdateEvent<TKey, TValue>(key, oldValue, newValue));
                        }
                        else
                            throw new Exception("Key not found.");
                    }
                }

                /// <summary>
                /// A duplicate key throws after validation, and nothing is logged for it.
                /// </summary>
                public void Insert(TKey key, TValue value)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        if (m_Table.keyValidator?.Invoke(key) == false)
                            throw new InvalidKeyException<TKey>(key);
                        if (m_Table.valueValidator?.Invoke(value) == false)
                            throw new InvalidValueException<TValue>(value);
                        if (m_Table.entryValidator?.Invoke(key, value) == false)
                            throw new InvalidEntryException<TKey, TValue>(key, value);

                        if (m_Table.m_Entries.ContainsKey(key))
                            throw new Exception("Key already present in table.");
                        else
                        {
                            m_Table.m_Entries.Add(key, value);
                            m_EventLog.Enqueue(new InsertEvent<TKey, TValue>(key, value));
                        }
                    }
                }

                /// <summary>
                /// Returns true when the key was new and inserted, and false when an existing entry
                /// was updated; the validators run here and again inside Insert or Update, which is
                /// possible because the lock is reentrant.
                /// </summary>
                public bool InsertOrUpdate(TKey key, TValue value)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        if (m_Table.keyValidator?.Invoke(key) == false)
                            throw new InvalidKeyException<TKey>(key);
                        if (m_Table.valueValidator?.Invoke(value) == false)
                            throw new InvalidValueException<TValue>(value);
                        if (m_Table.entryValidator?.Invoke(key, value) == false)
                            throw new InvalidEntryException<TKey, TValue>(key, value);

                        if (m_Table.m_Entries.ContainsKey(key))
                        {
                            Update(key, value);
                            return false;
                        }
                        else
                        {
                            Insert(key, value);
                            return true;
                        }
                    }
                }

                /// <summary>
                /// Returns false and logs nothing when the key is not present.
                /// </summary>
                public bool Drop(TKey key)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        if (m_Table.m_Entries.Remove(key))
                        {
                            m_EventLog.Enqueue(new DropEvent<TKey>(key));
                            return true;
                        }
                        return false;
                    }
                }

                public bool Select(TKey key, out TValue value)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        return m_Table.m_Entries.TryGetValue(key, out value);
                    }
                }

                /// <summary>
                /// Raises the logged changes, then releases the table lock; the handlers run while
                /// the lock is still held.
                /// </summary>
                protected override void PerformDispose()
                {
                    try
                    {
                        try
                        {
                            // The report is built before the queue is drained; its own copy keeps
                            // the events.
                            var report = new QueryReport<TKey, TValue>(m_EventLog);

                            // Raises one per-change event for each logged change, in the order the
                            // changes were made.
                            while (m_EventLog.Count > 0)
                            {
                                var evt = m_EventLog.Dequeue();

                                if (evt is InsertEvent<TKey, TValue> i)
                                    m_Table.RaiseOnInsert(i);
                                else if (evt is UpdateEvent<TKey, TValue> u)
                                    m_Table.RaiseOnUpdate(u);
                                else if (evt is DropEvent<TKey> d)
                                    m_Table.RaiseOnDrop(d);
                            }

                            // The whole report is raised after all the per-change events, so
                            // SynchronizationHandle copies apply every change together.
                            m_Table.RaiseOnQuery(report);
                        }
                        finally
                        {
                            // In a finally block, so the table lock is released even if a handler
                            // throws.
                            System.Threading.Monitor.Exit(m_Table.m_EntriesMutex);
                        }
                    }
                    finally
                    {
                        base.PerformDispose();
                    }
                }

                #region Collection Interfaces

                public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        // Returns the dictionary's own enumerator, which throws
                        // InvalidOperationException if the entries change while it is being used.
                        return m_Table.m_Entries.GetEnumerator();
                    }
                }

                IEnumerator IEnumerable.GetEnumerator()
                {
                    return GetEnumerator();
                }

                bool IDictionary<TKey, TValue>.ContainsKey(TKey key)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        return Select(key, out _);
                    }
                }

                void IDictionary<TKey, TValue>.Add(TKey key, TValue value)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        Insert(key, value);
                    }
                }

                bool IDictionary<TKey, TValue>.Remove(TKey key)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        return Drop(key);
                    }
                }

                bool IDictionary<TKey, TValue>.TryGetValue(TKey key, out TValue value)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        return Select(key, out value);
                    }
                }

                void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        Insert(item.Key, item.Value);
                    }
                }

                void ICollection<KeyValuePair<TKey, TValue>>.Clear()
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        // Copies the keys first, because dropping entries while enumerating the
                        // live key view would throw.
                        foreach (var key in new List<TKey>(keys))
                            Drop(key);
                    }
                }

                bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        // Both key and value have to match, with the value compared by its type's
                        // default equality.
                        return (m_Table.m_Entries as ICollection<KeyValuePair<TKey, TValue>>).Contains(item);
                    }
                }

                void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        (m_Table.m_Entries as ICollection<KeyValuePair<TKey, TValue>>).CopyTo(array, arrayIndex);
                    }
                }

                bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
                {
                    lock (disposedMutex)
                    {
                        ThrowIfDisposed();
                        // Drops the key only when the stored value also matches; for example, with
                        // a holding 1, removing (a, 2) returns false and leaves the entry.
                        return (m_Table.m_Entries as ICollection<KeyValuePair<TKey, TValue>>).Contains(item) && Drop(item.Key);
                    }
                }

                #endregion
            }

            /// <summary>
            /// Subscribes to the table's onQuery when created and unsubscribes when disposed.
            /// </summary>
            public class SynchronizationHandle : Disposable
            {
                private object m_Mutex;
                public Table<TKey, TValue> table { get; }
                public ICollection<KeyValuePair<TKey, TValue>> collection { get; }
                /// <summary>
                /// Raised under the caller's mutex after every report is applied, including empty
                /// ones.
                /// </summary>
                public event Action onSynchronize;

                internal SynchronizationHandle(Table<TKey, TValue> table, object mutex, ICollection<KeyValuePair<TKey, TValue>> collection)
                {
                    this.table = table;
                    this.m_Mutex = mutex;
                    this.collection = collection;
                    table.onQuery += IngestReport;
                }

                /// <summary>
                /// Applies each event in order; for example, a report of Insert(a, 1) then
                /// Update(a, 1, 2) leaves (a, 2) in the collection.
                /// </summary>
                private void IngestReport(QueryReport<TKey, TValue> report)
                {
                    lock (m_Mutex)
                    {
                        foreach (var evt in report.events)
                        {
                            if (evt is InsertEvent<TKey, TValue> insertEvent)
                                collection.Add(new KeyValuePair<TKey, TValue>(insertEvent.key, insertEvent.value));
                            else if (evt is UpdateEvent<TKey, TValue> updateEvent)
                            {
                                // Removal matches the old key and value pair; if no such pair is
                                // present, Remove returns false and the new pair is still added.
                                collection.Remove(new KeyValuePair<TKey, TValue>(updateEvent.key, updateEvent.oldValue));
                                collection.Add(new KeyValuePair<TKey, TValue>(updateEvent.key, updateEvent.newValue));
                            }
                            else if (evt is DropEvent<TKey> dropEvent)
                                collection.Remove(collection.Where(x => x.Key.Equals(dropEvent.key)).First());
                        }

                        onSynchronize?.Invoke();
                    }
                }

                protected override void PerformDispose()
                {
                    try
                    {
                        // Unsubscribes before the base disposal runs, so no report reaches the
                        // collection after this point.
                        table.onQuery -= IngestReport;
                    }
                    finally
                    {
                        base.PerformDispose();
                    }
                }
            }
        }
    }
}
