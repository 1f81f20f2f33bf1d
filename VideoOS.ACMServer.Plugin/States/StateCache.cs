/*
 * Keeps each unit's current state ids in memory and mirrors them to a SqliteStateCache in the
 * background. The writers, SetStateIds and PartialUpdateStateIds, change the dictionary under a
 * write lock and pulse a worker thread. The worker copies the dictionary under a read lock and
 * writes each entry whose LastUpdated is newer than in its previous copy. It then waits for the
 * next pulse or ten seconds. GetStateIdsAsync serves from memory and falls back to SQLite only for
 * units not yet cached, storing what it loads. The worker starts in the constructor, but
 * persisting needs InitializeAsync to have opened the database; earlier attempts fail and are
 * logged and retried.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;

using Calbevia.DotNet.Logging;

namespace VideoOS.ACMServer.Plugin.States
{
    public sealed class StateCache : IDisposable
    {
        /// <summary>
        /// Default logger. The constructor replaces it when a logger is passed, which a getter-only
        /// auto-property allows inside the constructor.
        /// </summary>
        private ILog Logger { get; } = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One unit's state ids and the timestamp of its last accepted change, which the worker
        /// compares to decide what to persist.
        /// </summary>
        private class CacheItem
        {
            public List<string> StateIds { get; set; }
            public DateTime LastUpdated { get; set; }
        }

        private Dictionary<string, CacheItem> _memoryCache = new Dictionary<string, CacheItem>();
        private ReaderWriterLockSlim _rwLock = new ReaderWriterLockSlim();
        private SqliteStateCache _sqlCache = new SqliteStateCache();
        private Thread _sqlUpdateThread;
        private CancellationTokenSource _sqlUpdateThreadCancellation = new CancellationTokenSource();
        /// <summary>
        /// Monitor object that the writers pulse to wake the worker early from its ten-second wait.
        /// </summary>
        private object _sqlUpdateThreadResume = new object();

        public StateCache(ILog logger = null)
        {
            if (logger != null)
            {
                Logger = logger;
            }
            // A background thread, so it does not keep the process alive.
            _sqlUpdateThread = new Thread(SqlUpdateThreadFunction);
            _sqlUpdateThread.IsBackground = true;
            _sqlUpdateThread.Name = GetType().FullName + ".SqlUpdateThread";
            _sqlUpdateThread.Start();
        }

        /// <summary>
        /// Cancel does not pulse the worker, so it notices the request only when its current wait
        /// of up to ten seconds ends. Join waits at most ten seconds before the SQLite cache and
        /// the lock are disposed.
        /// </summary>
        public void Dispose()
        {
            if (_sqlUpdateThread.IsAlive)
            {
                _sqlUpdateThreadCancellation.Cancel();
                _sqlUpdateThread.Join(TimeSpan.FromSeconds(10));
            }
            _sqlCache.Dispose();
            _rwLock.Dispose();
            _sqlUpdateThreadCancellation.Dispose();
        }

        private async void SqlUpdateThreadFunction()
        {
            Dictionary<string, CacheItem> lastUpdatedItems = new Dictionary<string, CacheItem>();

            do
            {
                try
                {
                    Dictionary<string, CacheItem> cacheItems;
                    _rwLock.EnterReadLock();
                    try
                    {
                        // Deep copy of the cache, including new StateIds lists. The SQLite writes
                        // below can then run without holding the lock, and no list changes while
                        // it is being written.
                        cacheItems = _memoryCache.ToDictionary(
                            ci => ci.Key,
                            ci => new CacheItem
                            {
                                StateIds = ci.Value.StateIds.ToList(),
                                LastUpdated = ci.Value.LastUpdated
                            });
                    }
                    finally
                    {
                        _rwLock.ExitReadLock();
                    }

                    // An entry is written if it was absent from the previous snapshot or its
                    // LastUpdated has moved forward since then.
                    var updatedItems = cacheItems.Where(ci => !lastUpdatedItems.ContainsKey(ci.Key) || lastUpdatedItems[ci.Key].LastUpdated < ci.Value.LastUpdated);
                    if (updatedItems != null)
                    {
                        foreach (var updatedItem in updatedItems)
                        {
                            try
                            {
                                await _sqlCache.SetStateIdsAsync(updatedItem.Key, updatedItem.Value.StateIds, updatedItem.Value.LastUpdated);
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn(ex, $"An exception occurred while persisting unit state for '{updatedItem.Key}' in sqlite database.");
                                // Resetting the snapshot's timestamp to DateTime.MinValue makes
                                // the next round see the entry as newer than its stored copy, so
                                // the write is retried.
                                updatedItem.Value.LastUpdated = DateTime.MinValue;
                            }
                        }
                    }

                    // This snapshot becomes the baseline for the next comparison.
                    lastUpdatedItems = cacheItems;

                    lock (_sqlUpdateThreadResume)
                    {
                        // Skips the wait once cancellation is requested, so the loop can end.
                        // Monitor.Wait returns on a pulse or after ten seconds, whichever comes
                        // first.
                        if (!_sqlUpdateThreadCancellation.IsCancellationRequested)
                        {
                            Monitor.Wait(_sqlUpdateThreadResume, TimeSpan.FromSeconds(10));
                        }
                    }

                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "An unexpected errpr occurred while updating the state cache sqlite database.");
                }
            } while (!_sqlUpdateThreadCancellation.IsCancellationRequested);
        }

        public async Task InitializeAsync(string dbFilePath)
        {
            await _sqlCache.InitializeAsync(dbFilePath);
        }

        /// <summary>
        /// Returns DateTime.MinValue for a null or uncached unit, so callers can compare against it
        /// without a null check.
        /// </summary>
        public DateTime GetLastUpdated(string unitId)
        {
            if (unitId == null)
            {
                return DateTime.MinValue;
            }

            _rwLock.EnterReadLock();
            try
            {
                if (_memoryCache.ContainsKey(unitId))
                {
                    return _memoryCache[unitId].LastUpdated;
                }
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
            return DateTime.MinValue;
        }

        public bool SetStateIds(string unitId, IEnumerable<string> stateIds, DateTime timestamp)
        {
            return PerfLog.Execute("StateCache.SetStateIds",() =>
            {
                if (unitId == null)
                {
                    return false;
                }
                stateIds = stateIds ?? Enumerable.Empty<string>();

                bool hasChanged = false;
                // Stays true unless the one-minute rule below ignores the update.
                bool sqlCacheUpdateRequired = true;

                _rwLock.EnterWriteLock();
                try
                {
                    if (!_memoryCache.ContainsKey(unitId))
                    {
                        _memoryCache.Add(unitId, new CacheItem
                        {
                            StateIds = stateIds.ToList(),
                            LastUpdated = timestamp
                        });
                        hasChanged = true;
                    }
                    else
                    {
                        var cacheItem = _memoryCache[unitId];

                        // Updates within one minute of the stored timestamp are ignored. With
                        // LastUpdated at 12:00:00, a call at 12:00:30 returns false and changes
                        // nothing, while a call at 12:01:01 is compared. If the new list equals
                        // the old one, LastUpdated stays as it is.
                        if (cacheItem.LastUpdated.AddMinutes(1) < timestamp)
                        {
                            // SetListValue overwrites the cached list in place, even when it
                            // reports no change.
                            hasChanged = SetListValue(stateIds, cacheItem.StateIds);
                            if (hasChanged)
                            {
                                cacheItem.LastUpdated = timestamp;
                            }

                        }
                        else
                        {
                            sqlCacheUpdateRequired = false;
                        }
                    }

                    // Wakes the worker. It writes only entries whose LastUpdated moved, so a pulse
                    // after an unchanged list writes nothing.
                    if (sqlCacheUpdateRequired)
                    {
                        lock (_sqlUpdateThreadResume)
                        {
                            Monitor.PulseAll(_sqlUpdateThreadResume);
                        }
                    }
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }
                return hasChanged;
            });
        }

        /// <summary>
        /// Applies removals and additions to a unit's state set, with no one-minute throttle: every
        /// call stamps timestamp and wakes the worker. unitId must not be null, because the
        /// dictionary throws on a null key. When completeStateIds is given, it is cleared and
        /// filled with the resulting ids.
        /// </summary>
        public bool PartialUpdateStateIds(string unitId, IEnumerable<string> addedStateIds, IEnumerable<string> removedStateIds, DateTime timestamp, List<string> completeStateIds = null)
        {
            return PerfLog.Execute("StateCache.PartialUpdateStateIds", () =>
            {
                bool hasChanged = false;
                addedStateIds = addedStateIds ?? Enumerable.Empty<string>();
                removedStateIds = removedStateIds ?? Enumerable.Empty<string>();

                _rwLock.EnterWriteLock();
                try
                {
                    if (!_memoryCache.ContainsKey(unitId))
                    {
                        _memoryCache.Add(unitId, new CacheItem
                        {
                            StateIds = addedStateIds.ToList(),
                            LastUpdated = timestamp
                        });
                        hasChanged = true;
                        if (completeStateIds != null)
                        {
                            completeStateIds.Clear();
                            completeStateIds.AddRange(addedStateIds);
                        }
                    }
                    else
                    {
                        var cacheItem = _memoryCache[unitId];
                        var old = cacheItem.StateIds;
                        // Except and Union both drop duplicates, so updated holds each id once.
                        // Example: old [a, b], removed [b] and added [c] give remaining [a] and
                        // updated [a, c].
                        var remaining = old.Except(removedStateIds);
                        var updated = remaining.Union(addedStateIds).ToList();

                        // In the example above, remaining has 1 item against 2, so hasChanged is
                        // true. With old [a, b] and added [a], nothing is removed and updated
                        // still has 2 items, so hasChanged is false even though LastUpdated moves.
                        hasChanged =  old.Count != remaining.Count() || old.Count != updated.Count;
                        cacheItem.StateIds = updated;
                        cacheItem.LastUpdated = timestamp;
                        if (completeStateIds != null)
                        {
                            completeStateIds.Clear();
                            completeStateIds.AddRange(updated);
                        }
                    }

                    lock (_sqlUpdateThreadResume)
                    {
                        Monitor.PulseAll(_sqlUpdateThreadResume);
                    }
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }

                return hasChanged;
            });
        }

        /// <summary>
        /// Returns a copy of the cached ids and loads from SQLite only on a cache miss. unitId must
        /// not be null.
        /// </summary>
        public async Task<IEnumerable<string>> GetStateIdsAsync(string unitId)
        {
            return await PerfLog.ExecuteAsync("StateCache.GetStateIdsAsync", async () =>
            {
                _rwLock.EnterReadLock();
                try
                {
                    if (_memoryCache.ContainsKey(unitId))
                    {
                        return _memoryCache[unitId].StateIds.ToList();
                    }
                }
                finally
                {
                    _rwLock.ExitReadLock();
                }

                // Another caller may have loaded the unit between releasing the read lock and
                // taking the write lock, so the lookup is repeated.
                _rwLock.EnterWriteLock();
                try
                {
                    if (_memoryCache.ContainsKey(unitId))
                    {
                        return _memoryCache[unitId].StateIds.ToList();
                    }

                    try
                    {
                        // Blocks on the task instead of awaiting it, because a
                        // ReaderWriterLockSlim lock belongs to the thread that took it, and an
                        // await could resume on another thread before ExitWriteLock runs.
                        var sqliteStateIds = _sqlCache.GetStateIdsAsync(unitId).GetAwaiter().GetResult()?.ToList();
                        if (sqliteStateIds == null)
                        {
                            sqliteStateIds = new List<string>();
                        }

                        // Stamped with UtcNow, the loaded entry looks new to the worker, which
                        // writes it back to SQLite with that time. The stamp also starts the
                        // one-minute window that SetStateIds applies.
                        _memoryCache[unitId] = new CacheItem
                        {
                            StateIds = sqliteStateIds,
                            LastUpdated = DateTime.UtcNow
                        };
                        return sqliteStateIds.ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.WarnException($"An exception occurred while retreiving unit state for '{unitId}' from sqlite database.", ex);
                        // Nothing is cached on failure, so the next call tries SQLite again.
                        return Enumerable.Empty<string>();
                    }
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }
            });
        }

        /// <summary>
        /// Runs synchronously despite the async signature. Memory entries are matched by a direct
        /// DateTime comparison, while the SQLite side converts olderThan to UTC milliseconds.
        /// </summary>
        public async Task DeleteOldUnits(DateTime olderThan)
        {
            _rwLock.EnterWriteLock();
            try
            {
                // ToList materialises the matches so that entries can be removed from the
                // dictionary while looping.
                foreach (var item in _memoryCache.Where(ci => ci.Value.LastUpdated < olderThan).ToList())
                {
                    _memoryCache.Remove(item.Key);
                }

                try
                {
                    // Runs under the write lock, so no reader refills a unit from SQLite while its
                    // rows are being deleted.
                    _sqlCache.DeleteOldUnits(olderThan).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "An exception occurred while deleting old unit states from sqlite database.");
                }
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Copies the values from the 'source' list to the 'target' list
        /// 
        /// If the lists differ in any way, sets the return value to true
        /// </summary>
        /// <param name="source">The list containing the target values</param>
        /// <param name="target">The list where the values has to be copied to</param>
        private static bool SetListValue(IEnumerable<string> source, List<string> target)
        {
            target = target ?? new List<string>();
            source = source ?? Enumerable.Empty<string>();

            // A change means a different count, or an id in source that is missing from target.
            // Order is ignored: [b, a] against [a, b] counts as unchanged, yet target takes the
            // new order. Example: [a, c] against [a, b] has equal counts but c is missing, so the
            // result is true.
            var wasChanged = source.Count() != target.Count || source.Except(target).Any();

            target.Clear();
            target.AddRange(source);

            return wasChanged;
        }
    }
}
