/*
 * Writes entities to the table named by their TableAttribute as raw INSERT statements run through
 * Dapper on the caller's connection and transaction. Every public property except one named "id"
 * (in any case) becomes a column, in reflection order, and GetInsertValueList turns each value
 * into an SQL literal in that same order. ExecInsertList sends one multi-row statement, and
 * ExecInsert sends one row and reads back the generated identity.
 */
using Dapper;
using ELROLIN.Core;
using ELROLIN.Core.Entity;
using ELROLIN.Core.Exceptions;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Reflection;
using System.Text;

namespace ELROLIN.Common.Base.Helpers
{
    internal static class SqlHelper
    {
        /// <summary>
        /// The values come back in the order of properties, so they line up with the column list
        /// built from the same sequence.
        /// </summary>
        private static List<string> GetInsertValueList<T>(T item, IEnumerable<PropertyInfo> properties) where T : EntityBase
        {
            var valueList = new List<string>();

            foreach (var p in properties)
            {
                var v = p.GetValue(item);
                string value = null;
                if (v == null)
                {
                    valueList.Add("NULL");
                    continue;
                }

                // A nullable property holding a value is written as its underlying type.
                var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                if (type == typeof(DateTime))
                {
                    // Dates are written as quoted text to whole seconds, so fractions of a second
                    // are dropped.
                    value = "'" + Convert.ToDateTime(v).ToString("yyyy-MM-dd HH:mm:ss") + "'";
                }
                else if (type == typeof(string))
                {
                    // Single quotes are doubled, so O'Neil is written as 'O''Neil'.
                    value = $"'{Convert.ToString(v)?.Replace("'", "''")}'";
                }
                else if (type == typeof(bool))
                {
                    value = Convert.ToBoolean(v) ? "1" : "0";//mysql没有bool型
                }
                else if (type.IsEnum)
                {
                    // Enum values are written as their integer, not their name.
                    value = Convert.ToString((int)v);
                }
                else
                {
                    value = Convert.ToString(v);
                }

                valueList.Add(value);
            }

            return valueList;
        }


        internal static void ExecInsertList<T>(List<T> entityList, IDbConnection connection, IDbTransaction transaction) where T : EntityBase
        {
            // An empty list returns without sending any SQL.
            if (!entityList.Any())
            {
                return;
            }
            var item = entityList.First();
            // Columns are taken from the first item's runtime type, and the same PropertyInfo
            // objects read every item, so all items must share that type.
            var properties = item.GetType().GetProperties().Where(t => t.Name.ToLower() != "id");
            var insertPropertyNameList = properties.Select(t => t.Name).ToList();

            var table = item.GetType().GetCustomAttribute<TableAttribute>();
            if (table == null)
            {
                // Without a TableAttribute there is no table name, so the call throws before
                // building any SQL.
                throw new ELROLINException("未找到Table定义:" + item.GetType().FullName);
            }

            var insertSql = new StringBuilder("INSERT INTO " + table.Name + " ");
            insertSql.Append($"({string.Join(",", insertPropertyNameList)})");
            // For two entities the text becomes "INSERT INTO t (a,b)VALUES" followed by a line
            // "(1,'x'),(2,'y')".
            insertSql.AppendLine("VALUES");

            var insertSqlValueList = new List<string>();
            entityList.ForEach(item =>
            {
                var insertValueList = GetInsertValueList<T>(item, properties);
                insertSqlValueList.Add("(" + string.Join(",", insertValueList) + ")");
            });

            insertSql.AppendLine(string.Join(",", insertSqlValueList));

            connection.Execute(insertSql.ToString(), null, transaction);
        }


        internal static long ExecInsert<T>(T entity, IDbConnection connection, IDbTransaction transaction) where T : EntityBase
        {
            var properties = entity.GetType().GetProperties().Where(t => t.Name.ToLower() != "id");
            var insertPropertyNameList = properties.Select(t => t.Name).ToList();
            var table = entity.GetType().GetCustomAttribute<TableAttribute>();
            if (table == null)
            {
                throw new ELROLINException("未找到Table定义:" + entity.GetType().FullName);
            }

            var insertSql = new StringBuilder("INSERT INTO " + table.Name + " ");
            insertSql.Append($"({string.Join(",", insertPropertyNameList)})");
            insertSql.AppendLine("VALUES");

            var insertSqlValueList = new List<string>();
            var insertValueList = GetInsertValueList<T>(entity, properties);

            insertSqlValueList.Add("(" + string.Join(",", insertValueList) + ")");
            insertSql.AppendLine(string.Join(",", insertSqlValueList) + ";");
            // The INSERT returns no rows, so this SELECT's single value is what ExecuteScalar
            // reads and converts to long as the new row's identity.
            insertSql.AppendLine("SELECT SCOPE_IDENTITY()");


            return connection.ExecuteScalar<long>(insertSql.ToString(), null, transaction);
        }
    }
}
