using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Soltano.Service.Worker
{
    /// <summary>
    /// Works like a <see cref="Dictionary{TKey,TValue}"/> but assigns unique
    /// handles to unsigned int values if new entries are added. The handles
    /// can be used to derive the positions in the original add sequences.
    /// </summary>
    /// <typeparam name="TEntry">Type of the elements to be stored in the dictionary.</typeparam>
    internal class ManagedDictionary<TEntry> where TEntry : IManagedEntry
    {
        /// <summary>
        /// Handle value to indicate an error while adding entries
        /// </summary>
        public const uint InvalidHandle = 0;

        /// <summary>
        /// Increments the <see cref="_lastHandle"/> and delivers the next free one
        /// </summary>
        /// <returns>next free uint to be used as handle</returns>
        /// <exception cref="Exception">
        /// if there is no handle available anymore.
        /// </exception>
        private uint GetFreeHandle()
        {
            // Starts after the last handle handed out, so a removed handle is not reused until the
            // counter wraps.
            uint nextFree = _lastHandle;
            bool endReached = false;
            do
            {
                // On reaching uint.MaxValue the search wraps to 1, skipping 0 (InvalidHandle); a
                // second wrap means every value is taken, so it throws instead of looping forever.
                if (nextFree == uint.MaxValue)
                {
                    if (endReached)
                        throw new Exception("ManagedDictionary full.");
                    // Example: with _lastHandle = uint.MaxValue and handle 1 taken, the loop tries
                    // 1, then 2, and returns 2 if that is free.
                    nextFree = 1;
                    endReached = true;
                }
                else
                {
                    nextFree++;
                }
            } while (_entries.ContainsKey(nextFree));
            // Stored so the next search continues from here rather than from the start.
            _lastHandle = nextFree;
            return nextFree;
        }

        /// <summary>
        /// Adds an entry to the dictionary
        /// </summary>
        /// <param name="entry">entry to add to the dictionary</param>
        /// <returns>returns assigned dictionary handle, 0 on error (unlikely)</returns>
        public uint Add(TEntry entry)
        {
            uint handle;
            // The lock makes finding a free handle and inserting it one step; without it two
            // callers could both get the same handle, since ConcurrentDictionary alone does not
            // cover the check-then-add.
            lock (_entries)
            {
                handle = GetFreeHandle();
                _entries.TryAdd(handle, entry);
                // The entry learns its handle only after insertion, so Remove(TEntry) works from
                // here on.
                entry.SetHandle(handle);
            }

            return handle;
        }

        /// <summary>
        /// Provides the state if there are entries in the dictionary
        /// </summary>
        public bool IsEmpty => _entries.Count == 0;

        /// <summary>
        /// By index returns a value from the dictionary
        /// </summary>
        /// <param name="handle">key to access the accordant value</param>
        public TEntry this[uint handle]
        {
            get
            {
                TEntry entry;
                lock (_entries)
                {
                    // An unknown handle yields default(TEntry), which is null for reference types,
                    // instead of throwing.
                    _entries.TryGetValue(handle, out entry);
                }
                return entry;
            }
        }

        /// <summary>
        /// Delivers a snapshot of the values in the dictionary
        /// </summary>
        public IList<TEntry> Entries
        {
            get
            {
                lock (_entries)
                {
                    // work on a snapshot
                    return new List<TEntry>(_entries.Values);
                }
            }
        }

        /// <summary>
        /// Removes a managed entry from the dictionary
        /// </summary>
        /// <param name="handle">handle to entry</param>
        /// <returns>True if entry could be removed</returns>
        public bool Remove(uint handle)
        {
            lock (_entries)
            {
                // Returns false when the handle is not present; removing the same handle twice is
                // harmless.
                return _entries.TryRemove(handle, out _);
            }
        }

        /// <summary>
        /// Removes a managed entry from the dictionary
        /// </summary>
        /// <param name="entry">managed entry</param>
        /// <returns>True if entry could be removed</returns>
        public bool Remove(TEntry entry)
        {
            return Remove(entry.Handle);
        }

        /// <summary>
        /// Returns true, if the given handle is contained
        /// </summary>
        /// <param name="handle">handle to check</param>
        /// <returns>true if the given handle is contained</returns>
        public bool ContainsKey(uint handle)
        {
            lock (_entries)
            {
                return _entries.ContainsKey(handle);
            }
        }

        /// <summary>
        /// Starting at 1 means the first handle handed out is 2.
        /// </summary>
        private uint _lastHandle = 1;
        private readonly ConcurrentDictionary<uint, TEntry> _entries = new ConcurrentDictionary<uint, TEntry>();
    }
}
