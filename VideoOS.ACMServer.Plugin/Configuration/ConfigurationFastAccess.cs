/*
 * Indexes a unit configuration into in-memory dictionaries, so that units, unit types, members of
 * a type and the parent/child tree can be looked up without scanning the unit list.
 * SetConfiguration rebuilds every index from scratch while holding the write lock of one
 * ReaderWriterLockSlim, and each lookup holds the read lock, so a reader never sees a half-built
 * index. GetAllParents walks the parent map upward. GetAllChildren walks the children map downward
 * through a recursive helper. FindUnitByProperty combines that descendant walk with per-unit
 * lookups to filter by type and property value.
 */
using Calbevia.ACMServer.Plugins;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VideoOS.ACMServer.Plugin.Configuration
{
    public class ConfigurationFastAccess
    {
        /// <summary>
        /// Clears all five indexes and refills them from configuration. A null configuration leaves
        /// every index empty, and a null Units or UnitTypes leaves only the matching indexes empty.
        /// </summary>
        public void SetConfiguration(ACMSConfiguration configuration)
        {
            _rwLock.EnterWriteLock();
            try
            {
                _parents.Clear();
                _children.Clear();
                _unitsByID.Clear();
                _unitsByType.Clear();
                _unitTypesByID.Clear();
                if (configuration?.Units != null)
                {
                    foreach (var unit in configuration.Units)
                    {
                        // For a duplicate unit Id the first occurrence wins in _parents and
                        // _unitsByID. The type and children lists below still receive the Id once
                        // per occurrence.
                        if (!_parents.ContainsKey(unit.Id))
                        {
                            _parents.Add(unit.Id, unit.ParentUnitId);
                        }
                        if (!_unitsByID.ContainsKey(unit.Id))
                        {
                            _unitsByID.Add(unit.Id, unit);
                        }
                        if (!_unitsByType.ContainsKey(unit.InstanceTypeId))
                        {
                            _unitsByType.Add(unit.InstanceTypeId, new List<string> { });
                        }
                        _unitsByType[unit.InstanceTypeId].Add(unit.Id);

                        // A unit with a null ParentUnitId is a root. It gets a null entry in
                        // _parents but is listed under no parent in _children.
                        if (unit.ParentUnitId != null)
                        {
                            if (!_children.ContainsKey(unit.ParentUnitId))
                            {
                                _children.Add(unit.ParentUnitId, new List<string> { });
                            }
                            _children[unit.ParentUnitId].Add(unit.Id);
                        }
                    }
                }
                if (configuration?.UnitTypes != null)
                {
                    foreach (var unitType in configuration.UnitTypes)
                    {
                        // For a duplicate type Id the first occurrence is kept and later ones are
                        // ignored.
                        if (!_unitTypesByID.ContainsKey(unitType.Id))
                        {
                            _unitTypesByID.Add(unitType.Id, unitType);
                        }
                    }
                }
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        public ACMSUnitType GetUnitType(string unitTypeId)
        {
            _rwLock.EnterReadLock();
            try
            {
                ACMSUnitType result = null;
                // TryGetValue leaves result null for an unknown id. A null unitTypeId makes the
                // Dictionary throw ArgumentNullException.
                _unitTypesByID.TryGetValue(unitTypeId, out result);
                return result;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        public IEnumerable<string> GetUnitsByType(string unitTypeId)
        {
            _rwLock.EnterReadLock();
            try
            {
                List<string> units = null;
                _unitsByType.TryGetValue(unitTypeId, out units);
                // Returns the stored list itself rather than a copy, or null when no unit has this
                // type.
                return units;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        public ACMSUnit GetUnit(string unitId)
        {
            _rwLock.EnterReadLock();
            try
            {
                ACMSUnit unit = null;
                _unitsByID.TryGetValue(unitId, out unit);
                return unit;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Walks from unitId up through _parents and collects every ancestor. It stops at a root,
        /// at an id missing from _parents, or at a parent already collected, which ends the loop on
        /// a cycle. For A with parent B and B with parent C, the result is {B, C}. With A and B
        /// each other's parent, the result is {B, A}.
        /// </summary>
        public IEnumerable<string> GetAllParents(string unitId)
        {
            _rwLock.EnterReadLock();
            try
            {
                HashSet<string> result = new HashSet<string>();
                string current = unitId;
                while (current != null)
                {
                    string parent = null;
                    if (_parents.ContainsKey(current))
                    {
                        parent = _parents[current];
                    }
                    if (parent != null && !result.Contains(parent))
                    {
                        result.Add(parent);
                        current = parent;
                    }
                    else
                    {
                        current = null;
                    }

                }

                return result;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        public IEnumerable<string> GetChildren(string unitId)
        {
            _rwLock.EnterReadLock();
            try
            {
                if (_children.ContainsKey(unitId))
                {
                    // Returns the stored list itself for a unit that has children, otherwise an
                    // empty sequence rather than null.
                    return _children[unitId];
                }
                else
                {
                    return Enumerable.Empty<string>();
                }
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Collects all descendants depth-first, each child followed by its own descendants. unitId
        /// itself appears only if a cycle leads back to it.
        /// </summary>
        public IEnumerable<string> GetAllChildren(string unitId)
        {
            _rwLock.EnterReadLock();
            try
            {
                List<String> result = new List<string>();
                GetAllChildren(_children, result, unitId);
                return result;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Holds no lock itself; the GetAllChildren call and each GetUnit call take the read lock
        /// separately. Returns each descendant of parentUnitId whose InstanceTypeId equals
        /// unitTypeId and that has a property with key propertyName and value propertyValue, all
        /// compared ordinally.
        /// </summary>
        public IEnumerable<ACMSUnit> FindUnitByProperty(string parentUnitId, string unitTypeId, string propertyName, string propertyValue)
        {
            IEnumerable<ACMSUnit> result = Enumerable.Empty<ACMSUnit>();
            var all = 
                GetAllChildren(parentUnitId);
            if (all != null)
            {
                foreach (var child in all)
                {
                    var unit = GetUnit(child);
                    if (unit?.Properties != null)
                    {
                        if (string.Equals(unit.InstanceTypeId, unitTypeId, StringComparison.Ordinal))
                        {
                            foreach (ACMSProperty prop in unit.Properties.Where(p => string.Equals(p.Key, propertyName, StringComparison.Ordinal)))
                            {
                                if (string.Equals(prop.Value, propertyValue, StringComparison.Ordinal))
                                {
                                    result = result.Concat(new ACMSUnit[] { unit });
                                    // Stops after the first matching property, so a unit with
                                    // several equal keys is added only once.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The Contains check on childrenList skips ids already collected, so a unit listed twice
        /// or a cycle in the children map is visited once and the recursion ends.
        /// </summary>
        private static void GetAllChildren(Dictionary<string, List<string>> childrenDict, List<string> childrenList, string unitId)
        {
            if (childrenDict.ContainsKey(unitId))
            {
                var childsOfUnit = childrenDict[unitId];
                if (childsOfUnit != null && childsOfUnit.Count > 0)
                {
                    foreach (string child in childsOfUnit)
                    {
                        if (!childrenList.Contains(child))
                        {
                            childrenList.Add(child);
                            GetAllChildren(childrenDict, childrenList, child);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Guards the five dictionaries below: SetConfiguration holds the write lock and every
        /// lookup holds the read lock.
        /// </summary>
        private ReaderWriterLockSlim _rwLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Maps a unit id to its parent id, which is null for roots.
        /// </summary>
        private Dictionary<string, string> _parents = new Dictionary<string, string>();
        /// <summary>
        /// Maps a parent id to the ids of its direct children, in configuration order.
        /// </summary>
        private Dictionary<string, List<string>> _children = new Dictionary<string, List<string>>();
        private Dictionary<string, ACMSUnit> _unitsByID = new Dictionary<string, ACMSUnit>();
        private Dictionary<string, List<string>> _unitsByType = new Dictionary<string, List<string>>();
        private Dictionary<string, ACMSUnitType> _unitTypesByID = new Dictionary<string, ACMSUnitType>();
    }
}
