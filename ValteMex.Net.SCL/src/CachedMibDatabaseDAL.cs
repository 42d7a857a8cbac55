/*
 * Answers MIB name and OID lookups from in-memory tables first and falls back to the wrapped
 * IMibDatabaseDAL on a miss. The tables are static, so every instance shares them. Each
 * constructor call rechecks the preload XML file's write time. When the file is newer than the
 * last load, each entity it lists, plus the columns of any table among them, is resolved through
 * the wrapped object into fresh dictionaries. The fresh set replaces the old one under a writer
 * lock while lookups hold reader locks, so a lookup reads either the old tables or the new ones.
 */
using System;
using System.Xml;
using System.Collections.Generic;

using System.IO;
using System.Threading;

using ValteMex.Logging;

namespace ValteMex.Net.SCL
{
    internal class CachedMibDatabaseDAL : IMibDatabaseDAL
    {
        private static readonly Log myLog = new Log();

        /// <summary>
        /// Keys are "mibName:entityName" and values are OIDs. Table columns are stored as
        /// "mibName:columnName". After a load, the comparer ignores case under the current culture.
        /// </summary>
        private static Dictionary<string, string> MibCache = new Dictionary<string, string>();
        /// <summary>
        /// Maps an entity or column name alone to its OID. When the same name is loaded twice, the
        /// second Add throws and the rest of that preload element is skipped.
        /// </summary>
        private static Dictionary<string, string> MibEntityCache = new Dictionary<string, string>();
        /// <summary>
        /// Maps a table OID to the column dictionary returned by the wrapped GetTableColumns, with
        /// column names as keys and column OIDs as values. A key here lets IsTable answer true
        /// without asking the wrapped object.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> TableColumnCache = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Holds the preload file's write time at the last load attempt. MinValue makes the first
        /// check load.
        /// </summary>
        private static DateTime LastMibLoadTime = DateTime.MinValue;

        /// <summary>
        /// Guards the swap of the three dictionaries. It is not held while the preload file is
        /// parsed.
        /// </summary>
        private static ReaderWriterLock CacheLock = new ReaderWriterLock();

        private const string PRELOAD_FILE_NAME = "MIBs.preload";

        private IMibDatabaseDAL _dal;

        public CachedMibDatabaseDAL(IMibDatabaseDAL dal)
        {
            _dal = dal;
            // Runs the reload check on every construction, so a changed preload file is picked up
            // the next time an instance is created.
            LoadMibCache(dal);
        }

        #region Private Static Methods
        private static void LoadMibCache(IMibDatabaseDAL dal)
        {
            // check to see if we need to load
            lock (PRELOAD_FILE_NAME)
            {
                // The lock on the file-name constant stops two constructors from loading at once.
                // A caller that waited here finds LastMibLoadTime already updated and skips the
                // load.
                DateTime lastWrite = File.GetLastWriteTime(PRELOAD_FILE_NAME);
                if (LastMibLoadTime < lastWrite)
                {
                    // The time is recorded before parsing, so a file that fails to load is not
                    // tried again until its write time changes.
                    LastMibLoadTime = lastWrite;

                    // create temporary collections
                    Dictionary<string, string> tmpMibCache = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                    // Building into new dictionaries lets lookups keep using the old tables during
                    // the per-entity queries to the wrapped object.
                    Dictionary<string, string> tmpMibEntityCache = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                    Dictionary<string, Dictionary<string, string>> tmpTableColumnCache = new Dictionary<string, Dictionary<string, string>>(StringComparer.CurrentCultureIgnoreCase);

                    // load preload data
                    try
                    {
                        // parse file
                        XmlDocument doc = new XmlDocument();
                        // Any failure to read or parse the file lands in the outer catch, which
                        // logs it and leaves the current tables in place.
                        doc.Load(PRELOAD_FILE_NAME);

                        // Each element is expected as <mib mibName="..." entityName="..."/> under
                        // a <preload> root.
                        foreach (XmlElement elem in doc.SelectNodes("preload/mib"))
                        {
                            // A missing attribute makes .Value throw, and a duplicate key makes
                            // Add throw. Either way only the current element is abandoned, and
                            // entries it already added stay in the temporary tables.
                            try
                            {
                                // get info for entity
                                string mibName = elem.Attributes["mibName"].Value;
                                string entityName = elem.Attributes["entityName"].Value;

                                // lookup OID
                                string OID = string.Empty;

                                // Entities the wrapped object cannot resolve are left out without
                                // logging.
                                if (dal.TryFindOID(mibName, entityName, out OID))
                                {
                                    // For example, mibName "M" and entityName "T" give the key
                                    // "M:T".
                                    tmpMibCache.Add(mibName + ":" + entityName, OID);
                                    tmpMibEntityCache.Add(entityName, OID);

                                    if (dal.IsTable(OID))
                                    {
                                        // get table columns
                                        Dictionary<string, string> cols = dal.GetTableColumns(OID);
                                        // Columns are cached under the table OID and also added to
                                        // both name tables, so a column name resolves like any
                                        // other entity.
                                        tmpTableColumnCache.Add(OID, cols);

                                        // populate columns
                                        foreach (KeyValuePair<string, string> ent in cols)
                                        {
                                            tmpMibCache.Add(mibName + ":" + ent.Key, ent.Value);
                                            tmpMibEntityCache.Add(ent.Key, ent.Value);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                myLog.Debug("Caught exception while loading XML preload instructions for MIB cache.", ex);
                            }
                        }

                        // switch caches
                        CacheLock.AcquireWriterLock(-1);
                        try
                        {
                            // These three reference assignments run under the writer lock, so a
                            // waiting reader sees the whole new set.
                            MibCache = tmpMibCache;
                            MibEntityCache = tmpMibEntityCache;
                            TableColumnCache = tmpTableColumnCache;
                        }
                        finally { CacheLock.ReleaseLock(); }
                    }
                    catch (Exception ex)
                    {
                        myLog.Debug("Caught exception loading preload instructions for MIB cache.", ex);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Reader locks here wait at most 250 ms, and ReaderWriterLock throws ApplicationException
        /// on timeout. The acquire sits before the try, so the finally never releases a lock that
        /// was not taken. The exception reaches the caller instead of a fallback to the wrapped
        /// object.
        /// </summary>
        private static bool TryGetCachedOid(string entityName, out string OID)
        {
            CacheLock.AcquireReaderLock(250);
            try
            {
                return MibEntityCache.TryGetValue(entityName, out OID);
            }
            finally { CacheLock.ReleaseLock(); }
        }

        /// <summary>
        /// The key is built exactly as during loading: mibName + ":" + entityName.
        /// </summary>
        private static bool TryGetCachedOid(string mibName, string entityName, out string OID)
        {
            CacheLock.AcquireReaderLock(250);
            try
            {
                return MibCache.TryGetValue(mibName + ":" + entityName, out OID);
            }
            finally { CacheLock.ReleaseLock(); }
        }

        private static bool TryGetCachedTableColumns(string tableOid, out Dictionary<string, string> columns)
        {
            CacheLock.AcquireReaderLock(250);
            try
            {
                return TableColumnCache.TryGetValue(tableOid, out columns);
            }
            finally { CacheLock.ReleaseLock(); }
        }

        /// <summary>
        /// Reverse lookup by a linear scan over MibCache values with ordinal string equality. The
        /// first matching key found is split at ':' into the MIB name (before) and the entity name
        /// (after).
        /// </summary>
        private static bool TryGetCachedName(string oid, out string entityName, out string mibName)
        {
            entityName = string.Empty;
            mibName = string.Empty;

            // Waits without limit, unlike the 250 ms waits of the other readers.
            CacheLock.AcquireReaderLock(-1);
            try
            {
                foreach (KeyValuePair<string, string> kvp in MibCache)
                {
                    if (oid.Equals(kvp.Value))
                    {
                        string[] chunks = kvp.Key.Split(':');

                        entityName = chunks[1];
                        mibName = chunks[0];

                        return true;
                    }
                }
            }
            finally { CacheLock.ReleaseLock(); }

            return false;
        }
        #endregion

        #region IMibDatabaseDAL Members

        public Dictionary<int, string> GetEnumValues(string name)
        {
            return _dal.GetEnumValues(name);
        }

        public bool TryFindOID(string mibName, string entityName, out string OID)
        {
            // On a miss the wrapped object is asked, so a name outside the preload list still
            // resolves, but the result is not cached.
            if (TryGetCachedOid(mibName, entityName, out OID)) return true;
            return _dal.TryFindOID(mibName, entityName, out OID);
        }

        public bool TryFindOID(string entityName, out string OID)
        {
            if (TryGetCachedOid(entityName, out OID)) return true;
            return _dal.TryFindOID(entityName, out OID);
        }

        public bool TryGetName(string OID, out string entityName, out string mibName)
        {
            if (TryGetCachedName(OID, out entityName, out mibName)) return true;
            return _dal.TryGetName(OID, out entityName, out mibName);
        }

        public bool TryGetTableColumnOID(string tableOid, string columnName, out string columnOid)
        {
            Dictionary<string, string> cols;
            // When the table is cached, its cached column dictionary is the only source. A column
            // missing there returns false without asking the wrapped object.
            if (TryGetCachedTableColumns(tableOid, out cols))
            {
                return cols.TryGetValue(columnName, out columnOid);
            }

            return _dal.TryGetTableColumnOID(tableOid, columnName, out columnOid);
        }

        public bool IsTable(string OID)
        {
            CacheLock.AcquireReaderLock(250);
            try
            {
                // A cached table answers true at once, and any other OID is decided by the wrapped
                // object.
                if (TableColumnCache.ContainsKey(OID)) return true;
            }
            finally { CacheLock.ReleaseLock(); }

            return _dal.IsTable(OID);
        }

        public Dictionary<string, string> GetTableColumns(string tableOid)
        {
            Dictionary<string, string> cols;
            // Returns the dictionary instance held in the cache itself, so a caller's changes to
            // it alter the cached columns seen by every instance.
            if (TryGetCachedTableColumns(tableOid, out cols)) return cols;

            return _dal.GetTableColumns(tableOid);
        }
        #endregion
    }
}
