/*
 * Runs SQL on the form tables over the flow store's own database connection and shapes query
 * results as JSON. Table and column names go into the SQL text as given, while values travel as
 * SqlParameters. Every command is built by CreateCommandAsync, which opens the connection when it
 * is closed and enlists the command in the store's current transaction. SqlQueryAsync is the only
 * reader, and GetTableColumnNameAsync and ExistsRowAsync take their answers from the array it
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;

namespace Evrerel.Core.FormDB
{
    /// <summary>
    /// SQL on the tables of the forms, over the connection of the flow store
    /// </summary>
    public class RawSql : IRawSql
    {
        private readonly IFlowDbStore db;

        public RawSql(IFlowDbStore flowDbContext)
        {
            db = flowDbContext;
        }

        public async Task<string[]> GetTableColumnNameAsync(string tableName)
        {
            var query = await SqlQueryAsync("select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME=@TableName", "columns", new SqlParameter("@TableName", tableName));
            // An unknown table matches no row, so this gives an empty array.
            return query["columns"].Select(c => c.Value<string>("COLUMN_NAME")).ToArray();
        }

        public async Task<bool> ExistsRowAsync(string tableName, string id)
        {
            var query = await SqlQueryAsync($"select 1 from {tableName} where Id=@Id", "result", new SqlParameter("@Id", id));
            // HasValues is true when the array holds at least one row.
            return query["result"].HasValues;
        }

        public Task<int> InsertAsync(string tableName, Dictionary<string, object> fields)
        {
            // For fields {Id, Title} on PurchaseOrder this builds "insert into PurchaseOrder
            // (Id,Title) values (@Id,@Title)". Every key must therefore be a column name that also
            // works as a parameter name.
            var sql = $"insert into {tableName} ({string.Join(",", fields.Keys)}) values ({string.Join(",", fields.Keys.Select(k => "@" + k))})";
            return ExecuteAsync(sql, ToParameters(fields, "@"));
        }

        public Task<int> UpdateAsync(string tableName, Dictionary<string, object> fields, Dictionary<string, object> filter)
        {
            //the filter takes parameter names of its own: Id stands among the fields too
            var sql = $"update {tableName} set {string.Join(",", fields.Keys.Select(k => $"{k}=@{k}"))} where {string.Join(" and ", filter.Keys.Select(k => $"{k}=@filter_{k}"))}";
            // With fields {Title, Id} and filter {Id}, the SQL is "update T set
            // Title=@Title,Id=@Id where Id=@filter_Id", which takes four parameters.
            return ExecuteAsync(sql, ToParameters(fields, "@").Concat(ToParameters(filter, "@filter_")).ToArray());
        }

        public Task<int> DeleteAsync(string tableName, string where, SqlParameter[] parameters)
        {
            return ExecuteAsync($"delete from {tableName} where {where}", parameters);
        }

        public async Task<JObject> SqlQueryAsync(string sql, string name, params SqlParameter[] parameters)
        {
            var rows = new JArray();
            using (var command = await CreateCommandAsync(sql, parameters))
            using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    var row = new JObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Database nulls become JSON nulls, and a column name that appears twice
                        // in a row keeps the later value.
                        row[reader.GetName(i)] = new JValue(reader.IsDBNull(i) ? null : reader.GetValue(i));
                    }
                    rows.Add(row);
                }
            }
            return new JObject(new JProperty(name, rows));
        }

        private static SqlParameter[] ToParameters(Dictionary<string, object> values, string prefix)
        {
            // A parameter whose Value is null is not sent at all, so null is passed as
            // DBNull.Value, which sends SQL NULL.
            return values.Select(v => new SqlParameter(prefix + v.Key, v.Value ?? DBNull.Value)).ToArray();
        }

        private async Task<int> ExecuteAsync(string sql, SqlParameter[] parameters)
        {
            using (var command = await CreateCommandAsync(sql, parameters))
            {
                return await command.ExecuteNonQueryAsync();
            }
        }

        private async Task<DbCommand> CreateCommandAsync(string sql, SqlParameter[] parameters)
        {
            // The connection belongs to the EF Core context. It is opened here when closed but
            // never closed, so it stays open for the context's later work.
            var connection = db.Database.GetDbConnection();
            if (connection.State == ConnectionState.Closed)
            {
                await connection.OpenAsync();
            }
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // Without this, a command on a connection with a pending EF Core transaction would run
            // outside that transaction, which SqlClient refuses.
            command.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            command.Parameters.AddRange(parameters);
            return command;
        }
    }
}
