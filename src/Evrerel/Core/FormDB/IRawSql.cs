using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace Evrerel.Core.FormDB
{
    public interface IRawSql
    {
        /// <summary>
        /// the table's column names, none where there is no such table
        /// </summary>
        Task<string[]> GetTableColumnNameAsync(string tableName);

        Task<bool> ExistsRowAsync(string tableName, string id);

        Task<int> InsertAsync(string tableName, Dictionary<string, object> fields);

        /// <summary>
        /// set the fields on the rows that match every filter column
        /// </summary>
        Task<int> UpdateAsync(string tableName, Dictionary<string, object> fields, Dictionary<string, object> filter);

        Task<int> DeleteAsync(string tableName, string where, SqlParameter[] parameters);

        /// <summary>
        /// the rows of the query, as an array under name
        /// </summary>
        Task<JObject> SqlQueryAsync(string sql, string name, params SqlParameter[] parameters);
    }
}
