/*
 * Runs SQL text against an IDbConnection with parameters taken from object instances, and returns
 * mapped rows, raw or converted scalars, or the instances whose statement touched no rows. Each
 * method gets a delegate from SqlDynamicCache that fills a command from an instance, and the
 * reader methods also get a delegate that builds a T from the current row. The multi overloads
 * build these delegates once and reuse them for every element of the array. Whether the connection
 * was closed on entry decides who closes it: a reader opened with CloseConnection takes over that
 * job and the local flag is cleared, while the other methods close it in finally. Every method
 * disposes its command in finally.
 */
using System.Collections.Generic;
using System.Data;

namespace Mellivora
{
    /// <summary>
    /// Extension methods that fill a command from a parameter object, run it and map or return the
    /// results. A connection that a method opened is closed by its readers through CloseConnection,
    /// or in finally by the non-query and scalar helpers; one the caller opened is left open.
    /// </summary>
    public static class DbConnectionByInstanceExtension {

        //查询类
        public static IEnumerable<T> GetMultiCollection_ByInstance<T>(this IDbConnection connection
            , string commandText, object[] values)
        {
            //创建命令
            var list = new List<T>();
            SqlDelegate<T>.GetReaderInstance GetInstance = null;
            // The command filler is built from values[0] and the row mapper from the first pass's
            // reader, and both are reused for every value. All values must therefore fit one
            // filler, and every pass must return the same columns. An empty array throws
            // IndexOutOfRangeException here, before any connection is opened.
            var GetCommand = SqlDynamicCache.GetInstanceCommandDelegate<T>(commandText, values[0]);
            var length = values.Length;
            var command = connection.CreateCommand();
            IDataReader reader = null;
            var isClosed = connection.State == ConnectionState.Closed;
            // The behavior is fixed from the state on entry. Even after isClosed is cleared below,
            // every later reader still carries CloseConnection when this method did the opening.
            var behavior = CommandBehavior.SingleResult | CommandBehavior.SequentialAccess | (isClosed ? CommandBehavior.CloseConnection : CommandBehavior.Default);
            try
            {
                if (isClosed) connection.Open();
                for (int i = 0; i < length; i++)
                {
                    // GetCommand takes the command by ref and refills it for each value. Whatever
                    // command it leaves in the variable is the one disposed in finally.
                    GetCommand(ref command, values[i]);
                    // When this method opened the connection, the previous pass disposed its reader
                    // and that closed it, so every pass after the first must reopen it here.
                    if (connection.State == ConnectionState.Closed) connection.Open();
                    // CloseConnection makes disposing this reader also close the connection when
                    // this method opened it; a connection the caller opened stays open.
                    reader = command.ExecuteReader(behavior);
                    // From here the open reader, not this method, owns closing the connection, so
                    // finally must not close it again. If ExecuteReader threw on the first pass,
                    // the flag is still true and finally closes the connection this method opened.
                    isClosed = false;
                    if (GetInstance == null)
                    {
                        GetInstance = SqlDynamicCache.GetReaderDelegate<T>(reader, commandText);
                    }
                    // Rows from every pass are added to one list in value order. For example,
                    // values producing 2, 0 and 3 rows give five items, with no marker of which
                    // value each item came from.
                    while (reader.Read())
                    {
                        list.Add(GetInstance(reader));
                    }
                    // Any further result sets are skipped before the reader is disposed.
                    while (reader.NextResult()) { }
                    // Disposing and nulling the reader after a normal pass tells finally that
                    // nothing is left to cancel. When this method opened the connection, this
                    // disposal also closes it.
                    reader.Dispose();
                    reader = null;
                }
                return list;
            }
            finally
            {
                // A reader still set here means an exception left it mid-stream. Cancelling the
                // command first asks the server to stop sending the remaining rows before
                // disposal. A failing Cancel is swallowed so that the original exception is the
                // one that propagates.
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        try { command.Cancel(); }
                        catch { }
                    }
                    reader.Dispose();
                }
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }
        public static IEnumerable<T> GetCollection_ByInstance<T>(this IDbConnection connection
            , string commandText, object value)
        {
            //创建命令
            List<T> list = null;
            SqlDelegate<T>.GetReaderInstance GetInstance = null;
            var GetCommand = SqlDynamicCache.GetInstanceCommandDelegate<T>(commandText, value);
            var command = connection.CreateCommand();
            // The command is filled before the try, while the connection may still be closed.
            // Opening happens only inside the try, so a failure there still reaches the cleanup in
            // finally.
            GetCommand(ref command, value);
            IDataReader reader = null;
            var isClosed = connection.State == ConnectionState.Closed;
            try
            {
                if (isClosed) connection.Open();
                reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess | (isClosed ? CommandBehavior.CloseConnection : CommandBehavior.Default));
                // As in the multi overload, the reader now closes a connection this method opened,
                // so finally skips Close.
                isClosed = false;
                // The row mapper is requested with the live reader and the command text, after
                // execution, because it needs the reader.
                GetInstance = SqlDynamicCache.GetReaderDelegate<T>(reader, commandText);
                list = new List<T>(reader.FieldCount);
                while (reader.Read())
                {
                    list.Add(GetInstance(reader));
                }
                while (reader.NextResult()) { }
                reader.Dispose();
                reader = null;
                // A query with no rows yields an empty list, not null.
                return list;
            }
            finally
            {
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        try { command.Cancel(); }
                        catch { }
                    }
                    reader.Dispose();
                }
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }
        public static T GetSingle_ByInstance<T>(this IDbConnection connection
            , string commandText, object value) where T : class
        {
            //创建命令
            T result = default(T);
            SqlDelegate<T>.GetReaderInstance GetInstance = null;
            var GetCommand = SqlDynamicCache.GetInstanceCommandDelegate<T>(commandText, value);
            var command = connection.CreateCommand();
            // The command is filled from the single value before the connection state is read.
            GetCommand(ref command, value);
            IDataReader reader = null;
            var isClosed = connection.State == ConnectionState.Closed;
            try
            {
                if (isClosed) connection.Open();
                reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess | (isClosed ? CommandBehavior.CloseConnection : CommandBehavior.Default));
                isClosed = false;
                GetInstance = SqlDynamicCache.GetReaderDelegate<T>(reader, commandText);
                // Only the first row is mapped. Disposing the reader right away discards any
                // further rows and, with CloseConnection, closes a connection this method opened.
                if (reader.Read())
                {
                    result = GetInstance(reader);
                    reader.Dispose();
                    reader = null;
                    return result;
                }
                // With no row the reader is still set, so finally cancels the command and disposes
                // the reader, which closes the connection if this method opened it. Because T is
                // constrained to a class, the caller receives null.
                return default(T);
            }
            finally
            {
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        try { command.Cancel(); }
                        catch { }
                    }
                    reader.Dispose();
                }
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }
        public static IEnumerable<T> GetMultiCollection_ByInstance<T>(this IDbConnection connection
            , string commandText, object[] values, int startField, int length)
        {
            //创建命令
            var list = new List<T>();
            var count = values.Length;
            var command = connection.CreateCommand();
            SqlDelegate<T>.GetReaderInstance GetInstance = null;
            // This follows the same flow as the first multi overload, and an empty array fails the
            // same way at values[0]. The difference is that startField and length are passed on to
            // the row mapper factory.
            var GetCommand = SqlDynamicCache.GetInstanceCommandDelegate<T>(commandText, values[0]);
            var isClosed = connection.State == ConnectionState.Closed;
            var behavior = CommandBehavior.SingleResult | CommandBehavior.SequentialAccess | (isClosed ? CommandBehavior.CloseConnection : CommandBehavior.Default);
            IDataReader reader = null;
            try
            {
                if (isClosed) connection.Open();
                for (int i = 0; i < count; i++)
                {
                    GetCommand(ref command, values[i]);
                    // This reopens a connection that the previous pass's reader closed through
                    // CloseConnection.
                    if (connection.State == ConnectionState.Closed) connection.Open();
                    reader = command.ExecuteReader(behavior);
                    isClosed = false;
                    if (GetInstance == null)
                    {
                        // The mapper, with its field bounds, is built once from the first reader
                        // and reused for every later pass.
                        GetInstance = SqlDynamicCache.GetReaderDelegate<T>(reader, commandText, startField, length);
                    }
                    while (reader.Read())
                    {
                        list.Add(GetInstance(reader));
                    }
                    while (reader.NextResult()) { }
                    reader.Dispose();
                    reader = null;
                }
                return list;
            }
            finally
            {
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        try { command.Cancel(); }
                        catch { }
                    }
                    reader.Dispose();
                }
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }
        public static IEnumerable<T> GetCollection_ByInstance<T>(this IDbConnection connection
            , string commandText, object value, int startField, int length)
        {
            //创建命令
            IDataReader reader = null;
            var list = new List<T>();
            var isClosed = connection.State == ConnectionState.Closed;
            SqlDelegate<T>.GetReaderInstance GetInstance = null;
            var GetCommand = SqlDynamicCache.GetInstanceCommandDelegate<T>(commandText, value);
            var command = connection.CreateCommand();
            // The command is filled while the connection may still be closed; opening is deferred
            // into the try.
            GetCommand(ref command, value);
            try
            {
                if (isClosed) connection.Open();
                reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess | (isClosed ? CommandBehavior.CloseConnection : CommandBehavior.Default));
                isClosed = false;
                // startField and length go to the mapper factory unchanged; this method does not
                // check them against the reader's FieldCount.
                GetInstance = SqlDynamicCache.GetReaderDelegate<T>(reader, commandText, startField, length);
                while (reader.Read())
                {
                    list.Add(GetInstance(reader));
                }
                while (reader.NextResult()) { }
                reader.Dispose();
                reader = null;
                // With no rows the list is empty rather than null.
                return list;
            }
            finally
            {
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        try { command.Cancel(); }
                        catch { }
                    }
                    reader.Dispose();
                }
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }
        public static T GetSingle_ByInstance<T>(this IDbConnection connection
            , string commandText, object value, int startField, int length) where T : class
        {
            //创建命令
            T result = default(T);
            IDataReader reader = null;
            SqlDelegate<T>.GetReaderInstance GetInstance = null;
            var GetCommand = SqlDynamicCache.GetInstanceCommandDelegate<T>(commandText, value);
            var command = connection.CreateCommand();
            GetCommand(ref command, value);
            var isClosed = connection.State == ConnectionState.Closed;
            try
            {
                if (isClosed) connection.Open();
                reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess | (isClosed ? CommandBehavior.CloseConnection : CommandBehavior.Default));
                isClosed = false;
                // The bounded mapper is requested with the live reader, as in the other bounded
                // overloads.
                GetInstance = SqlDynamicCache.GetReaderDelegate<T>(reader, commandText, startField, length);
                if (reader.Read())
                {
                    // Only the first row is mapped, and disposal right after it discards any rest.
                    result = GetInstance(reader);
                    reader.Dispose();
                    reader = null;
                    return result;
                }
                // When no row is found, the remaining result sets are drained before null is
                // returned. The overload without field bounds does not do this.
                while (reader.NextResult()) { }
                return default(T);
            }
            finally
            {
                if (reader != null)
                {
                    if (!reader.IsClosed)
                    {
                        try { command.Cancel(); }
                        catch { }
                    }
                    reader.Dispose();
                }
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }

        //非查询类
        public static List<T> ExecuteMultiNonQuery_ByInstance<T>(this IDbConnection connection
            , string commandText, T[] values)
        {
            //创建命令
            var list = new List<T>();
            // The parameter filler comes from values[0], so an empty array throws before the
            // connection is touched, and every element is filled by that one delegate.
            var GetGeneric = SqlDynamicCache
                .GetCommandGenericDelegate<T>(commandText, values[0]);
            var length = values.Length;
            var command = connection.CreateCommand();
            var isClosed = connection.State == ConnectionState.Closed;
            try
            {
                // The connection is opened once for the whole batch and, when this method opened
                // it, closed once in finally.
                if (isClosed) connection.Open();
                for (int i = 0; i < length; i++)
                {
                    GetGeneric(ref command, values[i]);
                    // Each value runs on the same reused command, in array order. A failure part
                    // way stops the loop, and the statements already executed are not undone here.
                    var result = command.ExecuteNonQuery();
                    //判断是否成功
                    if (result == 0)
                    {
                        list.Add(values[i]);
                    }
                }
                // An empty list means every statement affected at least one row.
                return list;
            }
            finally
            {
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }
        public static int ExecuteNonQuery_ByInstance<T>(this IDbConnection connection
            , string commandText, T value)
        {
            var GetGeneric = SqlDynamicCache.GetCommandGenericDelegate<T>(commandText, value);
            var command = connection.CreateCommand();
            // The command is filled before the connection state is checked.
            GetGeneric(ref command, value);
            var isClosed = connection.State == ConnectionState.Closed;
            // The finally block closes the connection only when this method opened it.
            try
            {
                if (isClosed) connection.Open();
                // The affected-row count is returned as the provider reports it.
                return command.ExecuteNonQuery();
            }
            finally
            {
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }
        //标量类
        public static List<object> ExecuteMultiScalar_ByInstance<T>
            (this IDbConnection connection, string commandText, T[] values)
        {
            //创建命令
            var list = new List<object>();
            // As with the other multi overloads, values[0] supplies the filler for every element,
            // and an empty array throws here.
            var GetGeneric = SqlDynamicCache.GetCommandGenericDelegate<T>(commandText, values[0]);
            var command = connection.CreateCommand();
            var length = values.Length;
            var isClosed = connection.State == ConnectionState.Closed;
            try
            {
                if (isClosed) connection.Open();
                for (int i = 0; i < length; i++)
                {
                    GetGeneric(ref command, values[i]);
                    // ExecuteScalar gives the first column of the first row, null when there are
                    // no rows and DBNull.Value for a SQL NULL. The raw object is stored, giving
                    // one entry per value in input order.
                    list.Add(command.ExecuteScalar());
                }
                return list;
            }
            finally
            {
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }
        public static object ExecuteScalar_ByInstance<T>(this IDbConnection connection
            , string commandText, T value)
        {
            //创建命令
            var GetGeneric = SqlDynamicCache
                .GetCommandGenericDelegate<T>(commandText, value);
            var command = connection.CreateCommand();
            GetGeneric(ref command, value);
            var isClosed = connection.State == ConnectionState.Closed;
            try
            {
                if (isClosed) connection.Open();
                // The raw scalar is returned with the same null and DBNull cases as the list
                // overload.
                return command.ExecuteScalar();
            }
            finally
            {
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }
        public static List<R> ExecuteMultiScalar_ByInstance<R, T>
            (this IDbConnection connection, string commandText, T[] values)
        {
            //创建命令
            var list = new List<R>();
            // R is only the element type of the result list. The filler is still built from T and
            // values[0].
            var GetGeneric = SqlDynamicCache.GetCommandGenericDelegate<T>(commandText, values[0]);
            var command = connection.CreateCommand();
            var length = values.Length;
            var isClosed = connection.State == ConnectionState.Closed;
            try
            {
                if (isClosed) connection.Open();
                // Each value's scalar is converted as soon as it is read, so one failing
                // conversion stops the loop and propagates.
                for (int i = 0; i < length; i++)
                {
                    GetGeneric(ref command, values[i]);
                    // A null result from an empty result set and DBNull.Value become default(R), and
                    // other results are converted to R. For example, R = int with no rows returned
                    // adds 0 here.
                    list.Add(SqlDynamicCache.ConvertScalar<R>(command.ExecuteScalar()));
                }
                return list;
            }
            finally
            {
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }
        public static R ExecuteScalar_ByInstance<R, T>(this IDbConnection connection
            , string commandText, T value)
        {
            //创建命令
            var GetGeneric = SqlDynamicCache
                .GetCommandGenericDelegate<T>(commandText, value);
            var command = connection.CreateCommand();
            // The command is filled from value before the connection state is read.
            GetGeneric(ref command, value);
            var isClosed = connection.State == ConnectionState.Closed;
            try
            {
                if (isClosed) connection.Open();
                // The same conversion rules as the multi-value overload apply: a null or DBNull
                // result gives default(R).
                return SqlDynamicCache.ConvertScalar<R>(command.ExecuteScalar());
            }
            finally
            {
                //执行完，关闭数据库
                if (isClosed) connection.Close();
                //释放资源
                if (command != null) command.Dispose();
            }
        }
    }
}
