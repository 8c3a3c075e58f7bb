/*
 * Saves a nested JSON form into database tables, marks a saved form deleted, generates sequence
 * codes and reads single column values for flow forms. The public SaveAsync overloads take the
 * current user's id and hand the form to SaveFormAsync, which turns exceptions into a false
 * result. SaveToTableAsync walks the JSON recursively and maps object properties to single-row
 * tables and array properties to child tables. Before anything is written, IsFormTableAsync checks
 * each table against the flow type definitions. GenerateCode and GetFormDataAsync fill in a
 * missing Code during updates. EF lookups and stored procedures go through the store, and
 * row-level SQL goes through the raw SQL helper.
 */
using System.Data;
using System.Text;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using Evrerel.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Evrerel.Core.FormDB
{
    public class FlowFormService : IFlowFormService
    {
        private readonly IFlowDbStore db;
        private readonly ILogger _logger;
        /// <summary>
        /// Row-level helper used for column lists, existence checks, inserts, updates, deletes and
        /// ad hoc queries.
        /// </summary>
        private readonly IRawSql _sql;
        private readonly IHttpContextAccessor _context;

        /// <summary>
        /// Taken from the current request through the accessor; both SaveAsync overloads read the
        /// acting user's id from it.
        /// </summary>
        protected System.Security.Principal.IPrincipal User => _context?.HttpContext.User;

        public FlowFormService(ILogger<FlowFormService> logger, IRawSql sql, IHttpContextAccessor httpContext, IFlowDbStore flowDbContext)
        {
            _sql = sql;
            db = flowDbContext;
            _logger = logger;
            _context = httpContext;
        }

        /// <summary>
        /// Expects an object with "type" (a flow type code) and "formId". The table is that flow
        /// type's PrimaryTableName, and an unknown type or an empty table name throws. The row is
        /// then updated through a parameterised Id.
        /// </summary>
        public async Task<bool> DeleteAsync(object form)
        {
            var data = JObject.FromObject(form);
            var type = data.Value<string>("type");
            var id = data.Value<string>("formId");
            var tableName = (await db.FlowTypes.FirstOrDefaultAsync(f => f.Code == type))?.PrimaryTableName;
            if (string.IsNullOrEmpty(tableName))
            {
                throw new Exception("Table Name is not defined.");
            }
            //暫時不要刪除數據，只標記為已刪除
            var sql = $"update {tableName} set status=4 where Id=@Id";
            var delete = await db.Database.ExecuteSqlRawAsync(sql, new SqlParameter("@Id", id));
            // Returns true when at least one row matched the Id, and false when none did.
            if (delete > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Expects the shape { type, data }, where data holds the table-named properties. For
        /// example, { type: "leave", data: { LeaveForm: { ... } } } saves into LeaveForm under the
        /// flow type "leave".
        /// </summary>
        public async Task<Tuple<bool, string>> SaveAsync(object form)
        {
            var userId = User.GetUserId();
            var formData = JObject.FromObject(form);
            var data = (JObject)formData["data"];
            var type = formData.Value<string>("type");
            return await SaveFormAsync(type, data, userId);
        }

        /// <summary>
        /// In this overload the whole form object is treated as the data, and the flow type comes
        /// in separately.
        /// </summary>
        public async Task<Tuple<bool, string>> SaveAsync(string flowType, object form)
        {
            var userId = User.GetUserId();
            return await SaveFormAsync(flowType, form, userId);
        }
        /// <summary>
        /// On success, returns (true, id), where id is the Id of the last single-row object saved
        /// at the top level, or "" when the data held only arrays. Any exception is logged and
        /// returned as (false, message of the innermost exception).
        /// </summary>
        async Task<Tuple<bool, string>> SaveFormAsync(string type, object data, string userId)
        {
            try
            {
                JObject dataObj = JObject.FromObject(data);
                string id = await SaveToTableAsync(dataObj, type, null, null, userId);
                return new Tuple<bool, string>(true, id);
            }
            catch (Exception e)
            {
                _logger.LogError("SaveFormAsync error:{0}", e);
                return new Tuple<bool, string>(false, e.GetBaseException().Message);
            }
        }


        /// <summary>
        /// Each property of data names a table. An object value is one row and an array value is a
        /// list of rows. Scalar properties are matched to the table's columns. Nested objects or
        /// arrays inside a row are saved by recursing, with this table as the parent and this row's
        /// Id as parentId. Scalar top-level properties are ignored. The return value is the Id of
        /// the last single-row object at this level, and results of recursive calls are discarded.
        /// </summary>
        async Task<string> SaveToTableAsync(JObject data, string formType, string parentTableName, string parentId, string userId)
        {
            var result = "";
            // The parent link column is the parent table name plus "Id". For example, a parent
            // "Order" gives "OrderId". At the top level parentTableName is null, so this is just
            // "Id", which the Id branch handles first.
            var parentIdCol = $"{parentTableName}Id";
            if (data.HasValues)
            {
                foreach (var p in data.Properties())
                {
                    if (p.Value.Type == JTokenType.Object)
                    {

                        var tableName = p.Name;
                        // Properties whose name is neither the flow type's primary table nor one
                        // of its defined form tables are skipped, so no SQL touches them.
                        if (!await IsFormTableAsync(formType, tableName)) continue;
                        var cols = await _sql.GetTableColumnNameAsync(tableName);
                        // When the column lookup returns nothing, the property is ignored
                        // entirely, including its nested tables.
                        if (cols.Length > 0)
                        {
                            var rows = (JObject)p.Value;

                            Dictionary<string, object> fields = new Dictionary<string, object>();
                            Dictionary<string, object> filter = new Dictionary<string, object>();
                            var id = rows.Value<string>("Id");
                            // A row without an Id gets a new GUID as 32 hex characters with no
                            // dashes. The same id is then used for the filter, the row and its
                            // children.
                            if (string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString().Replace("-", "");

                            filter.Add("Id", id);
                            result = id;
                            foreach (var r in rows.Properties())
                            {
                                // Wrapping the property in a new JObject makes the recursive call
                                // see it as a single table-named property. This runs before this
                                // row is written, so child rows reach the database ahead of their
                                // parent row.
                                if (r.Value.Type == JTokenType.Object || r.Value.Type == JTokenType.Array) //children table row
                                {
                                    await SaveToTableAsync(new JObject(r), formType, tableName, id, userId);
                                }
                                else
                                {
                                    if (cols.Contains(r.Name))
                                    {
                                        // The Id column always receives the resolved id, so a
                                        // generated id is written even when the JSON sent an empty
                                        // one.
                                        if (r.Name.Equals("Id", StringComparison.OrdinalIgnoreCase))
                                        {
                                            fields.Add(r.Name, id);
                                        }
                                        else if (r.Name.Equals(parentIdCol, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Whatever the JSON carried, the parent link column is
                                            // overwritten with the enclosing row's id.
                                            fields.Add(r.Name, parentId);
                                        }
                                        else
                                        {
                                            fields.Add(r.Name, ConvertToObject(r.Value));
                                        }
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }
                            // When no property matched a column, this row gets no insert or
                            // update, although its nested tables were already saved above.
                            if (fields.Count > 0)
                            {
                                // An existing row with this Id selects the update path, and
                                // otherwise the row is inserted.
                                if (await _sql.ExistsRowAsync(tableName, id))//update
                                {
                                    // UpdateTime and UpdateUser always take the server time and
                                    // the current user, replacing any values from the client.
                                    if (!fields.ContainsKey("UpdateTime"))
                                    {
                                        fields.Add("UpdateTime", DateTimeOffset.Now);
                                    }
                                    else
                                    {
                                        fields["UpdateTime"] = DateTimeOffset.Now;
                                    }

                                    if (!fields.ContainsKey("UpdateUser"))
                                    {
                                        fields.Add("UpdateUser", userId);
                                    }
                                    else
                                    {
                                        fields["UpdateUser"] = userId;
                                    }

                                    // A missing or empty Code is never sent as blank on update.
                                    // The stored code is kept if there is one, and otherwise a new
                                    // code is generated.
                                    if (!fields.ContainsKey("Code") || fields["Code"] == null || fields["Code"].ToString() == "")
                                    {
                                        // GetFormDataAsync reads from the flow type's primary
                                        // table or root query, not necessarily from tableName, and
                                        // returns null on any failure.
                                        var code = (await GetFormDataAsync(id, formType, "Code"))?.ToString();
                                        if (code == null || code == "")
                                        {
                                            // The flow type code is passed as the sequence prefix.
                                            fields["Code"] = GenerateCode("form_code", formType, "");
                                        }
                                        else
                                        {
                                            fields["Code"] = code;
                                        }
                                    }

                                    await _sql.UpdateAsync(tableName, fields, filter);
                                }
                                else//insert
                                {
                                    // On insert, Id, the parent link, CreateTime and CreateUser
                                    // are filled only when absent, so values supplied by the
                                    // client are kept. At the top level the parent link is "Id",
                                    // which is already present by this point.
                                    if (!fields.ContainsKey("Id"))
                                    {
                                        fields.Add("Id", id);
                                    }
                                    if (!fields.ContainsKey(parentIdCol) && cols.Contains(parentIdCol))
                                    {
                                        fields.Add(parentIdCol, parentId);
                                    }
                                    if (!fields.ContainsKey("CreateTime"))
                                    {
                                        fields.Add("CreateTime", DateTimeOffset.Now);
                                    }
                                    if (!fields.ContainsKey("CreateUser"))
                                    {
                                        fields.Add("CreateUser", userId);
                                    }
                                    if (!fields.ContainsKey("Code"))
                                    {
                                        fields.Add("Code", "");
                                    }

                                    // A missing, null or empty Code is replaced by a generated
                                    // one, so inserted single-row records get a code unless the
                                    // sequence returns "".
                                    if (fields["Code"] == null || fields["Code"].ToString() == "")
                                    {
                                        fields["Code"] = GenerateCode("form_code", formType, "");
                                    }

                                    await _sql.InsertAsync(tableName, fields);
                                }
                            }
                        }
                    }
                    else if (p.Value.Type == JTokenType.Array) //children table
                    {
                        // An array value is a child table with several rows. Unlike the single-row
                        // branch, these rows never set result and never get a Code.
                        var tableName = p.Name;
                        if (!await IsFormTableAsync(formType, tableName)) continue;
                        var cols = await _sql.GetTableColumnNameAsync(tableName);
                        // Collects the Id of every row in the array, including rows that had no
                        // matching columns, for the pruning step below.
                        List<string> editIdList = new List<string>();
                        if (cols.Length > 0)
                        {
                            JArray array = (JArray)p.Value;
                            // An element that is not a JSON object throws InvalidCastException,
                            // and SaveFormAsync reports it as a false result.
                            foreach (JObject obj in array)
                            {
                                Dictionary<string, object> fields = new Dictionary<string, object>();
                                var id = obj.Value<string>("Id");
                                if (string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString().Replace("-", "");
                                Dictionary<string, object> filter = new Dictionary<string, object>();
                                filter.Add("Id", id);

                                //遍歷子表數據
                                foreach (var r in obj.Properties())
                                {
                                    if (r.Value.Type == JTokenType.Object || r.Value.Type == JTokenType.Array) //children table row
                                    {
                                        await SaveToTableAsync(new JObject(r), formType, tableName, id, userId);
                                    }
                                    else
                                    {
                                        if (cols.Contains(r.Name))
                                        {
                                            if (r.Name.Equals("Id", StringComparison.OrdinalIgnoreCase))
                                            {
                                                fields.Add(r.Name, id);
                                            }
                                            else if (r.Name.Equals(parentIdCol, StringComparison.OrdinalIgnoreCase))
                                            {
                                                fields.Add(r.Name, parentId);
                                            }
                                            else
                                            {
                                                fields.Add(r.Name, ConvertToObject(r.Value));
                                            }
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                }
                                if (fields.Count > 0)
                                {
                                    // The update here sets UpdateTime and UpdateUser the same way
                                    // as the single-row branch but leaves Code untouched.
                                    if (await _sql.ExistsRowAsync(tableName, id))//update
                                    {
                                        if (!fields.ContainsKey("UpdateTime"))
                                        {
                                            fields.Add("UpdateTime", DateTimeOffset.Now);
                                        }
                                        else
                                        {
                                            fields["UpdateTime"] = DateTimeOffset.Now;
                                        }

                                        if (!fields.ContainsKey("UpdateUser"))
                                        {
                                            fields.Add("UpdateUser", userId);
                                        }
                                        else
                                        {
                                            fields["UpdateUser"] = userId;
                                        }

                                        await _sql.UpdateAsync(tableName, fields, filter);
                                    }
                                    else//insert
                                    {
                                        if (!fields.ContainsKey("Id"))
                                        {
                                            fields.Add("Id", id);
                                        }
                                        if (!fields.ContainsKey(parentIdCol) && cols.Contains(parentIdCol))
                                        {
                                            fields.Add(parentIdCol, parentId);
                                        }
                                        if (!fields.ContainsKey("CreateTime"))
                                        {
                                            fields.Add("CreateTime", DateTimeOffset.Now);
                                        }
                                        if (!fields.ContainsKey("CreateUser"))
                                        {
                                            fields.Add("CreateUser", userId);
                                        }

                                        await _sql.InsertAsync(tableName, fields);
                                    }
                                }
                                editIdList.Add(id);
                            }
                        }

                        //刪除父表中已刪除的子表數據
                        if (cols.Length > 0 && !string.IsNullOrWhiteSpace(parentTableName))
                        {
                            // Pruning runs only for arrays nested inside a parent row. It deletes
                            // that parent's child rows whose Id was not sent. For parent "Order"
                            // and ids a and b, the condition becomes "OrderId=@OrderId and (Id not
                            // in (@editId0,@editId1))". Top-level arrays never delete anything.
                            StringBuilder sb = new StringBuilder();
                            var sqlParams = new List<SqlParameter>();
                            sb.AppendFormat($"{parentIdCol}=@{parentIdCol}");
                            sqlParams.Add(new SqlParameter(parentIdCol, parentId));
                            // With an empty array, only the parent filter remains, so every child
                            // row of that parent is deleted.
                            if (editIdList.Count > 0)
                            {
                                var idParamNames = new List<string>();
                                for (int i = 0; i < editIdList.Count; i++)
                                {
                                    idParamNames.Add($"@editId{i}");
                                    sqlParams.Add(new SqlParameter($"@editId{i}", editIdList[i]));
                                }
                                sb.AppendFormat(" and (Id not in ({0}))", string.Join(",", idParamNames));
                            }


                            await _sql.DeleteAsync(tableName, sb.ToString(), sqlParams.ToArray());
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// whether the table is the flow type's primary table or one of its form tables
        /// </summary>
        private async Task<bool> IsFormTableAsync(string formType, string tableName)
        {
            // An unknown flow type returns false, so no table is written for it. The primary table
            // name is compared without regard to case.
            FlowType ft = await db.FlowTypes.FirstOrDefaultAsync(f => f.Code == formType);
            return ft != null && (string.Equals(ft.PrimaryTableName, tableName, StringComparison.OrdinalIgnoreCase)
                || await db.FormTableDefines.AnyAsync(f => f.FlowTypeId == ft.Id && f.TableName == tableName));
        }

        /// <summary>
        /// Maps a scalar JSON token to a CLR value for a SQL parameter. Integers become long,
        /// floats become decimal, dates and time spans become DateTimeOffset, and object-like
        /// tokens become their JSON text. Null-like tokens become null.
        /// </summary>
        private object ConvertToObject(JToken token)
        {
            if (token == null)
            {
                return null;
            }

            switch (token.Type)
            {
                case JTokenType.Array:
                    return token.ToObject<object[]>();
                case JTokenType.Boolean:
                    return token.ToObject<bool>();
                case JTokenType.Bytes:
                case JTokenType.Raw:
                    return token.ToObject<byte[]>();
                case JTokenType.Comment:
                case JTokenType.String:
                case JTokenType.Uri:
                    return token.ToObject<string>();
                case JTokenType.None:
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Integer:
                    return token.ToObject<long>();
                case JTokenType.Object:
                case JTokenType.Constructor:
                case JTokenType.Property:
                    return token.ToString();
                case JTokenType.Guid:
                    return token.ToObject<Guid>();
                case JTokenType.Float:
                    return token.ToObject<decimal>();
                case JTokenType.Date:
                case JTokenType.TimeSpan:
                    return token.ToObject<DateTimeOffset>();
            }

            return token.ToString();
        }

        /// <summary>
        /// Runs the GetNextSequence stored procedure synchronously with the rule code, prefix and
        /// infix, then reads the next code from its output parameter.
        /// </summary>
        public string GenerateCode(string ruleCode, string prefix = "", string middleFix = "")
        {
            var parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@i_code", ruleCode));
            parms.Add(new SqlParameter("@i_prefix", prefix));
            parms.Add(new SqlParameter("@i_middlefix", middleFix));//注意这里一定要是中缀，不要再写一個
            // The output is declared as varchar(40), so returned codes are at most 40 characters.
            SqlParameter o_param = new SqlParameter("@o_code", SqlDbType.VarChar, 40);
            o_param.Direction = ParameterDirection.Output;
            parms.Add(o_param);
            db.Database.ExecuteSqlRaw("exec GetNextSequence @i_code,@i_prefix,@i_middlefix,@o_code output", parms.ToArray());
            // A null output gives "". A database NULL also gives "", because DBNull converts to an
            // empty string.
            return o_param.Value == null ? "" : o_param.Value.ToString();
        }



        /// <summary>
        /// 获取表单栏位值
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="flowType"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public async Task<object> GetFormDataAsync(string formId, string flowType, string columnName)
        {
            // Returns the value of columnName from the form row with Id formId. It returns null
            // for an empty formId, for an unknown flow type or one whose form source is not Self,
            // when no row matches, and when any exception occurs.
            try
            {
                if (string.IsNullOrEmpty(formId))
                {
                    return null;
                }
                FlowType ft = await db.FlowTypes.FirstOrDefaultAsync(f => f.Code == flowType);
                if (ft == null || ft.FormSourceType != FormSourceTypes.Self) return null;
                // The root form table definition is the one with no parent. When it has a
                // QuerySql, that query replaces the primary table.
                string tbSql = (await db.FormTableDefines.FirstOrDefaultAsync(f => f.FlowTypeId == ft.Id && f.ParentFormTableDefineId == null))?.QuerySql;
                string sql = "";
                if (string.IsNullOrWhiteSpace(tbSql))
                {
                    sql = $"select {columnName} from {ft.PrimaryTableName} where Id=@Id";
                }
                else
                {
                    // For example, with QuerySql "select * from F" and column Code this becomes
                    // "select Code from (select * from F) as a where Id=@Id".
                    sql = $"select {columnName} from ({tbSql}) as a where Id=@Id";
                }

                JObject query = await _sql.SqlQueryAsync(sql, "result", new SqlParameter("@Id", formId));
                var result = query["result"];
                if (result.HasValues)
                {
                    // The query result is read as a list of rows, and only the first row's column
                    // is returned.
                    return result[0].Value<object>(columnName);
                }
            }
            catch
            {

            }

            return null;
        }
    }
}
