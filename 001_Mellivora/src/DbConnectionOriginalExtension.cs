/*
 * Runs raw SQL text on any IDbConnection and returns rows mapped to T, an affected-row count, or a
 * single scalar value. Every method opens the connection only when it arrived closed, and it
 * leaves the connection in that original state afterwards. The reader-based methods hand that
 * closing duty to the reader through CommandBehavior.CloseConnection. GetCollection reads the
 * first result set row by row with a mapping delegate that SqlDynamicCache supplies for this
 * reader and command text. The generic ExecuteScalar converts its value through
 * SqlDynamicCache.ConvertScalar.
 */
using System.Collections.Generic;
using System.Data;

namespace Mellivora
{
    /// <summary>
    /// 原始sql连接扩展方法
    /// </summary>
    public static class DbConnectionOriginalExtension
    {
        /// <summary>
        /// 执行一个连接，并以指定T的方式返回结果集
        /// 只返回第一个结果集
        /// </summary>
        /// <typeparam name="T">结果集类型</typeparam>
        /// <param name="connection">数据库连接</param>
        /// <param name="commandText">sql语句</param>
        /// <returns>结果集</returns>  
        public static IEnumerable<T> GetCollection<T>(this IDbConnection connection, string commandText)
        {
            List<T> tList = null;
            SqlDelegate<T>.GetReaderInstance getResult = null;
            IDbCommand command = connection.CreateCommand();
            command.CommandText = commandText;
            IDataReader dataReader = null;
            // This records whether this call is responsible for the connection; a connection that
            // the caller passed in already open stays open.
            bool needClose = connection.State == ConnectionState.Closed;
            try
            {
                if (needClose)
                {
                    connection.Open();
                }
                // CloseConnection is added only when this method opened the connection. With
                // SequentialAccess, each row's columns can only be read in ascending ordinal
                // order, and the mapping delegate has to respect that.
                dataReader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess | (needClose ? CommandBehavior.CloseConnection : CommandBehavior.Default));//本方法打开的连接由reader关闭
                // From here on, disposing the reader closes the connection, so the finally block
                // must not close it a second time.
                needClose = false;//已托管给dataReader，不需要手动关闭
                getResult = SqlDynamicCache.GetReaderDelegate<T>(dataReader, commandText);
                // The initial capacity is the column count, not the row count. A 5-column query
                // starts with room for 5 items, and the list grows as rows are added.
                tList = new List<T>(dataReader.FieldCount);

                while (dataReader.Read())
                {
                    tList.Add(getResult(dataReader));
                }

                // 迁移到下一个查询结果
                while (dataReader.NextResult()) ;

                dataReader.Dispose();
                // Setting the reader to null tells the finally block that reading completed
                // normally, so the cancel branch is skipped.
                dataReader = null;
                return tList;
            }
            finally
            {
                // A non-null reader here means reading or mapping threw. The command is cancelled
                // before disposal, and any error from Cancel is swallowed so that the original
                // exception propagates.
                if (dataReader != null)
                {
                    if (!dataReader.IsClosed)
                    {
                        //尝试取消本次command执行
                        try
                        {
                            command.Cancel();
                        }
                        catch { }
                    }
                    dataReader.Dispose();
                }
                // This can only be true when Open or ExecuteReader failed before the reader took
                // over closing.
                if (needClose)
                {
                    connection.Close();
                }
                command?.Dispose();
            }
        }
        /// <summary>
        /// 执行一个连接，并以指定T的方式返回结果集
        /// 只返回第一个结果集
        /// </summary>
        /// <typeparam name="T">结果集类型</typeparam>
        /// <param name="connection">数据库连接</param>
        /// <param name="commandText">sql语句</param>
        /// <param name="startField">起始字段</param>
        /// <param name="length">长度</param>
        /// <returns>指定长度的结果集</returns>  
        public static IEnumerable<T> GetCollection<T>(this IDbConnection connection, string commandText, int startField, int length)
        {
            List<T> tList = null;
            SqlDelegate<T>.GetReaderInstance getResult = null;
            IDbCommand command = connection.CreateCommand();
            command.CommandText = commandText;
            IDataReader dataReader = null;
            bool needClose = connection.State == ConnectionState.Closed;
            try
            {
                if (needClose)
                {
                    connection.Open();
                }
                dataReader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess | (needClose ? CommandBehavior.CloseConnection : CommandBehavior.Default));//本方法打开的连接由reader关闭
                needClose = false;//已托管给dataReader，不需要手动关闭
                // Unlike the other overload, this one passes startField and length to
                // SqlDynamicCache, so the mapping delegate is obtained for that column range
                // rather than for the whole row.
                getResult = SqlDynamicCache.GetReaderDelegate<T>(dataReader, commandText, startField, length);
                tList = new List<T>(dataReader.FieldCount);

                while (dataReader.Read())
                {
                    tList.Add(getResult(dataReader));
                }
                // 迁移到下一个查询结果
                while (dataReader.NextResult()) ;

                dataReader.Dispose();
                dataReader = null;
                return tList;
            }
            finally
            {
                if (dataReader != null)
                {
                    if (!dataReader.IsClosed)
                    {
                        //尝试取消本次command执行
                        try
                        {
                            command.Cancel();
                        }
                        catch { }
                    }
                    dataReader.Dispose();
                }
                if (needClose)
                {
                    connection.Close();
                }
                command?.Dispose();
            }
        }

        /// <summary>
        /// 执行一个连接
        /// </summary>
        /// <param name="connection">数据库连接</param>
        /// <param name="commandText">sql语句</param>
        /// <returns>语句影响行数</returns>  
        public static int ExecuteNonQuery(this IDbConnection connection, string commandText)
        {
            var command = connection.CreateCommand();
            command.CommandText = commandText;
            // This follows the same ownership rule as GetCollection, but there is no reader here,
            // so the finally block itself closes a connection that this call opened.
            bool needClose = connection.State == ConnectionState.Closed;
            try
            {
                if (needClose)
                {
                    connection.Open();
                }
                // This returns the number of rows affected as reported by the provider.
                return command.ExecuteNonQuery();
            }
            finally
            {
                if (needClose)
                {
                    connection.Close();//关闭连接
                }
                command?.Dispose();
            }

        }
        /// <summary>
        /// 执行一个连接
        /// </summary>
        /// <param name="connection">数据库连接</param>
        /// <param name="commandText">sql语句</param>
        /// <returns>结果集第一行第一列的结果</returns>  
        public static object ExecuteScalar(this IDbConnection connection, string commandText)
        {
            var command = connection.CreateCommand();
            command.CommandText = commandText;
            bool needClose = connection.State == ConnectionState.Closed;
            try
            {
                if (needClose)
                {
                    connection.Open();
                }
                // ADO.NET returns null when there is no row and DBNull when the first column is
                // null; both values pass through unchanged.
                return command.ExecuteScalar();
            }
            finally
            {
                if (needClose)
                {
                    connection.Close();//关闭连接
                }
                command?.Dispose();
            }
        }

        /// <summary>
        /// 执行一个连接
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="connection">数据库连接</param>
        /// <param name="commandText">sql语句</param>
        /// <returns>结果集第一行第一列的结果</returns>  
        public static T ExecuteScalar<T>(this IDbConnection connection, string commandText)
        {
            var command = connection.CreateCommand();
            command.CommandText = commandText;
            bool needClose = connection.State == ConnectionState.Closed;
            try
            {
                if (needClose)
                {
                    connection.Open();
                }
                // The raw first-row, first-column value, possibly null or DBNull, is handed to
                // ConvertScalar, which decides how it becomes T.
                return SqlDynamicCache.ConvertScalar<T>(command.ExecuteScalar());
            }
            finally
            {
                if (needClose)
                {
                    connection.Close();//关闭连接
                }
                command?.Dispose();
            }
        }

    }

}
