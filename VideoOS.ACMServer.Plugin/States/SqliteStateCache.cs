/*
 * Persists the set of state ids for each unit in a SQLite file through Dapper. A Units row holds a
 * last-update time in Unix milliseconds, and there is one States row per unit/state pair.
 * InitializeAsync must run first, because it creates the connection that every other method uses.
 * A single-slot SemaphoreSlim serialises each database operation, and each writing method re-runs
 * the idempotent table creation before touching the tables. SetStateIdsAsync makes a unit's stored
 * states match a given list and reports whether any state row changed; DeleteOldUnits prunes units
 * by age.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;

namespace VideoOS.ACMServer.Plugin.States
{
    public sealed class SqliteStateCache : IDisposable
    {
        private SQLiteConnection _sqliteConnection;
        /// <summary>
        /// Single-slot semaphore that serialises all database work. It is taken with a blocking
        /// Wait before any await and released in finally.
        /// </summary>
        private SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public SqliteStateCache()
        {
        }

        /// <summary>
        /// Clears the field before disposing, so a second Dispose finds null and does nothing.
        /// </summary>
        public void Dispose()
        {
            var connection = _sqliteConnection;
            _sqliteConnection = null;
            connection?.Dispose();
        }

        public async Task InitializeAsync(string dbFilePath)
        {
            // Creates the folder for the database file. FailIfMissing = false then lets SQLite
            // create the file itself.
            Directory.CreateDirectory(Path.GetDirectoryName(dbFilePath));

            var connectionSettings = new SQLiteConnectionStringBuilder
            {
                DataSource = dbFilePath,
                FailIfMissing = false
            };
            _sqliteConnection = new SQLiteConnection(connectionSettings.ToString());

            _lock.Wait();
            try
            {
                await SQLCreateTables();
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<int> DeleteOldUnits(DateTime olderThan)
        {
            _lock.Wait();
            try
            {
                await SQLCreateTables();

                // Milliseconds since 1970-01-01 UTC, after converting olderThan to UTC; for
                // example, 1970-01-01 00:00:02 UTC gives 2000. Units whose stored time is below
                // this value are removed.
                long olderThanMillis = (long)(olderThan.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalMilliseconds;
                return await SQLDeleteUnitsOlderThanAsync(olderThanMillis);
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<bool> SetStateIdsAsync(string unitId, IEnumerable<string> stateIds, DateTime timestamp)
        {
            bool hasChanged = false;

            _lock.Wait();
            try
            {
                await SQLCreateTables();

                if (unitId != null)
                {
                    // timestamp is taken as given, without ToUniversalTime, and turned into
                    // milliseconds since 1970-01-01.
                    long lastUpdatedUnixTime = (long)(timestamp.Subtract(new DateTime(1970, 1, 1))).TotalMilliseconds;

                    // True only when this call inserted the Units row. That row already carries
                    // lastUpdatedUnixTime, so the REPLACE at the end is skipped; otherwise the
                    // existing row's time is overwritten there.
                    bool timestampAlreadyUpdated = await SQLAddUnitIfNotExistsAsync(unitId, lastUpdatedUnixTime);
                    // Removes stored states that are not in stateIds. hasChanged becomes true if
                    // any state row is deleted here or inserted below, but not for the Units row
                    // alone.
                    hasChanged |= await SQLDeleteUnknownStateIds(unitId, stateIds);

                    if (stateIds != null && stateIds.Count() > 0)
                    {
                        foreach (string stateId in stateIds)
                        {
                            if (stateId != null)
                            {
                                hasChanged |= await SQLAddStateIdIfNotExistsAsync(unitId, stateId);
                            }
                        }
                    }

                    if (!timestampAlreadyUpdated)
                    {
                        await SQLReplaceUnitAsync(unitId, lastUpdatedUnixTime);
                    }
                }
            }
            finally
            {
                _lock.Release();
            }

            return hasChanged;
        }

        public async Task<IEnumerable<string>> GetStateIdsAsync(string unitId)
        {
            if (unitId == null)
            {
                return Enumerable.Empty<string>();
            }

            _lock.Wait();
            try
            {
                return await PrivateGetStateIdsAsync(unitId);
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task<IEnumerable<string>> PrivateGetStateIdsAsync(string unitId)
                => (await _sqliteConnection.QueryAsync<UnitState>("SELECT * FROM States WHERE UnitId = @UnitId;", new { UnitId = unitId })).Select(us => us.StateId);

        /// <summary>
        /// IF NOT EXISTS makes this idempotent, which is why it can run at the start of each
        /// operation. The composite primary key on States keeps each unit/state pair unique.
        /// </summary>
        private async Task SQLCreateTables()
        {
            await _sqliteConnection.ExecuteAsync(
                @"
                            CREATE TABLE IF NOT EXISTS Units (
	                            Id TEXT NOT NULL PRIMARY KEY,
                                LastUpdatedUnixTime INTEGER NOT NULL
                            ) WITHOUT ROWID;");

            await _sqliteConnection.ExecuteAsync(
                @"
                            CREATE TABLE IF NOT EXISTS States (
	                            UnitId TEXT NOT NULL,
                                StateId TEXT NOT NULL,
                                PRIMARY KEY (UnitId, StateId),
                                FOREIGN KEY (UnitId) 
                                    REFERENCES Units (Id) 
                                        ON DELETE CASCADE 
                                        ON UPDATE NO ACTION
                            ) WITHOUT ROWID;");
        }

        private async Task<bool> SQLReplaceUnitAsync(string unitId, long lastUpdatedUnixTime)
                => (await _sqliteConnection.ExecuteAsync("REPLACE INTO Units (Id, LastUpdatedUnixTime) VALUES (@Id, @LastUpdatedUnixTime);", new { Id = unitId, LastUpdatedUnixTime = lastUpdatedUnixTime }) > 0);

        private async Task<bool> SQLAddUnitIfNotExistsAsync(string unitId, long lastUpdatedUnixTime)
                => (await _sqliteConnection.ExecuteAsync(
                    @"
INSERT INTO Units (Id, LastUpdatedUnixTime)
SELECT @Id, @LastUpdatedUnixTime
WHERE NOT EXISTS (SELECT 1 FROM Units WHERE Id = @Id);", new { Id = unitId, LastUpdatedUnixTime = lastUpdatedUnixTime }) > 0);


        private async Task<bool> SQLAddStateIdIfNotExistsAsync(string unitId, string stateId)
                => (await _sqliteConnection.ExecuteAsync(
                    @"
INSERT INTO States (UnitId, StateId) 
SELECT @UnitId, @StateId
WHERE NOT EXISTS (SELECT 1 FROM States WHERE UnitId = @UnitId AND StateId = @StateId);",
                    new { UnitId = unitId, StateId = stateId }) > 0);

        /// <summary>
        /// The second statement removes every States row whose unit no longer exists, so state rows
        /// are cleaned up without relying on the ON DELETE CASCADE clause.
        /// </summary>
        private async Task<int> SQLDeleteUnitsOlderThanAsync(double olderThan) 
            => await _sqliteConnection.ExecuteAsync("DELETE FROM Units WHERE LastUpdatedUnixTime < @OlderThan; DELETE FROM States WHERE UnitId NOT IN (SELECT Id FROM Units);", new { OlderThan = olderThan });

        /// <summary>
        /// Dapper expands the knownStateIds enumerable into a parameter list for the NOT IN clause.
        /// </summary>
        private async Task<bool> SQLDeleteUnknownStateIds(string unitId, IEnumerable<string> knownStateIds)
                => (await _sqliteConnection.ExecuteAsync("DELETE FROM States WHERE UnitId = @UnitId AND StateId NOT IN @StateIds;", new { UnitId = unitId, StateIds = knownStateIds }) > 0);

        /// <summary>
        /// Row shape for the Dapper mapping of SELECT * FROM States; the property names match the
        /// column names.
        /// </summary>
        private class UnitState
        {
            public string UnitId { get; set; }
            public string StateId { get; set; }
        }
    }
}
