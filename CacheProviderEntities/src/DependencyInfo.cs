/*
 * Describes what a cache entry depends on: files, other cache keys, or SQL queries, tables or
 * commands. The dependency type is fixed at construction. Instances are binary-serializable except
 * for the live DbCommands. Setting DbCommands mirrors them into DbCommandInfos through
 * CacheDBCommandHelper. After deserialization, RestoreDBCommandParameters can rebuild commands
 * from those records.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Data.Common;

#endregion

namespace CacheProviderEntities
{
    [Serializable]
    public class DependencyInfo
    {
        /// <summary>
        /// Live commands are left out of serialization; DbCommandInfos carries their text and
        /// parameters in their place.
        /// </summary>
        [NonSerialized]
        private List<DbCommand> _dbCommands;
        
        /// <summary>
        /// Readonly and assigned only in the constructor. It decides whether Files may be set and
        /// whether command parameters are persisted.
        /// </summary>
        private readonly CacheDependencyTypes _cacheDependencyType;

        private List<String> _files;

        private List<DBCommandInfo> _dbCommandInfos;

        public CacheDependencyTypes CacheDependencyType
        {
            get { return _cacheDependencyType; }
        }

        public List<String> Files
        {
            get { return _files; }
            set
            {
                // Only File and FileNCacheKey dependencies accept files; on a SQLDependency
                // instance, for example, this setter throws InvalidOperationException.
                if (_cacheDependencyType != CacheDependencyTypes.File && _cacheDependencyType != CacheDependencyTypes.FileNCacheKey)
                {
                    throw new InvalidOperationException(
                        String.Format("Setting Files property for CacheDependencyType: {0} is invalid", _cacheDependencyType));
                }

                _files = value;
            }
        }

        public List<String> CacheKeys { get; set; }

        public Boolean IsSQLSelectQueryBased { get; set; }

        public Boolean IsSQLTableBased { get; set; }
        
        public String DBName { get; set; }

        public String DBConnectionString { get; set; }

        public List<String> SelectQueries { get; set; }

        public List<String> SQLTables { get; set; }

        public List<DbCommand> DbCommands
        {
            get
            {
                return _dbCommands;
            }
            set
            {
                _dbCommands = value;
                // Runs after the field is assigned because the helper reads DbCommands and
                // CacheDependencyType from this instance to rebuild DbCommandInfos.
                CacheDBCommandHelper.PersistDBCommandParamters(this);
            }
        }

        public Boolean ISDbCommandBased { get; set; }

        public List<DBCommandInfo> DbCommandInfos
        {
            get
            {
                return _dbCommandInfos;
            }
            set
            {
                _dbCommandInfos = value; 
            }
        }
       
        #region Constructors

        public DependencyInfo(CacheDependencyTypes cacheDependencyType)
        {
            _cacheDependencyType = cacheDependencyType;
            
            SelectQueries = new List<string>();
            SQLTables = new List<string>();
            // These lists start empty, while Files, CacheKeys and DbCommands stay null until set.
            DbCommandInfos = new List<DBCommandInfo>();
        }

        #endregion
    }
}
