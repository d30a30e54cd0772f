/*
 * Converts between the live DbCommand list on a DependencyInfo and serializable DBCommandInfo
 * records, and back. PersistDBCommandParamters runs from the DependencyInfo.DbCommands setter and
 * copies each command's text, plus parameters for SQL dependencies. RestoreDBCommandParameters
 * rebuilds stored-procedure SqlCommands from those records. It assigns them through the same
 * setter, so the records are regenerated straight away.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

namespace CacheProviderEntities
{
    public class CacheDBCommandHelper
    {
        public static void PersistDBCommandParamters(DependencyInfo dependencyInfo)
        {
            // A new list replaces any earlier one, so the records mirror only the commands just
            // set.
            dependencyInfo.DbCommandInfos = new List<DBCommandInfo>();
            foreach (DbCommand dbCommand in dependencyInfo.DbCommands)
            {
                var dbCommandInfo = new DBCommandInfo
                                        {
                                            StoredProcedureName = dbCommand.CommandText,
                                            Parameters = new List<Tuple<string, string>>()
                                        };
                
                // Parameters are captured only for SQLDependency. Other types get records holding
                // just the command text and an empty parameter list. Each parameter must be a
                // SqlParameter, or the foreach cast throws InvalidCastException.
                if (dependencyInfo.CacheDependencyType == CacheDependencyTypes.SQLDependency)
                {
                    foreach (SqlParameter sqlDbParameter in dbCommand.Parameters)
                    {
                        // Null and DBNull both become null, and other values keep only their
                        // ToString text; for example, an int 42 is stored as "42".
                        dbCommandInfo.Parameters.Add(new Tuple<string, string>(sqlDbParameter.ParameterName,
                            sqlDbParameter.Value == null || sqlDbParameter.Value == DBNull.Value ? null : sqlDbParameter.Value.ToString()));
                    }
                }

                dependencyInfo.DbCommandInfos.Add(dbCommandInfo);

            }
        }

        public static void RestoreDBCommandParameters(DependencyInfo dependencyInfo)
        {
            if (dependencyInfo.DbCommandInfos == null)
            {
                return;
            }

            var sqlCommands = new List<DbCommand>();

            foreach (var dbCommandInfo in dependencyInfo.DbCommandInfos)
            {
                // Each rebuilt command is a stored-procedure SqlCommand with no connection,
                // whatever the original command's type was.
                var sqlCommand = new SqlCommand
                                     {
                                         CommandText = dbCommandInfo.StoredProcedureName,
                                         CommandType = System.Data.CommandType.StoredProcedure
                                     };

                if (dbCommandInfo.Parameters != null)
                {
                    foreach (var parameter in dbCommandInfo.Parameters)
                    {
                        sqlCommand.Parameters.Add(new SqlParameter(parameter.Item1, (object)parameter.Item2 ?? DBNull.Value));
                    }

                    sqlCommands.Add(sqlCommand);
                }
            }
            
            // Assigning through the DbCommands setter re-runs PersistDBCommandParamters, which
            // rebuilds DbCommandInfos from these new commands.
            dependencyInfo.DbCommands = sqlCommands;    

            }
        }
}
