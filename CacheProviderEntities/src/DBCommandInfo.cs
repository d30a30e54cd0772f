/*
 * Serializable record of a stored procedure name and its parameters, kept as name/value string
 * pairs.
 */
using System;
using System.Collections.Generic;

namespace CacheProviderEntities
{
    [Serializable]
    public class DBCommandInfo
    {
        public string StoredProcedureName { get; set; }
        public List<Tuple<string, string>> Parameters { get; set; }
    }
}
