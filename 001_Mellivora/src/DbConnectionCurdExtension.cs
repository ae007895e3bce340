/*
 * Generic insert, delete, update and select on an IDbConnection: each method takes the statement
 * text that Sql<T> holds for T and passes it, with the instance when one is given, to a
 * lower-level executor. No SQL is built here, so the shape of each statement depends entirely on
 * Sql<T>.
 */
using System.Collections.Generic;
using System.Linq;
using Vasily;

namespace Mellivora
{
    /// <summary>
    /// Curd扩展方法
    /// </summary>
    public static class DbConnectionCurdExtension
    {
        /// <summary>
        /// 增
        /// </summary>
        public static int Add<T>(this System.Data.IDbConnection connection, T instance)
        {
            return connection.ExecuteNonQuery_ByInstance(Sql<T>.Insert, instance);
        }
        /// <summary>
        /// 删
        /// </summary>
        public static int Delete<T>(this System.Data.IDbConnection connection, T instance)
        {
            return connection.ExecuteNonQuery_ByInstance(Sql<T>.Delete, instance);
        }
        /// <summary>
        /// 改
        /// </summary>
        public static int Modify<T>(this System.Data.IDbConnection connection, T instance)
        {
            return connection.ExecuteNonQuery_ByInstance(Sql<T>.Update, instance);
        }
        /// <summary>
        /// 查
        /// </summary>
        public static IEnumerable<T> Get<T>(this System.Data.IDbConnection connection)
        {
            // Runs Sql<T>.Select with no parameters through GetCollection, which opens and closes
            // the connection itself when it arrives closed and returns only the first result set,
            // read fully into a list.
            return connection.GetCollection<T>(Sql<T>.Select);
        }
    }
}
