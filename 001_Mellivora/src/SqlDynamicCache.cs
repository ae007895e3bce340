/*
 * Builds delegates through reflection and keeps them in two process-wide caches. One kind turns an
 * IDataReader's current row into a new object; the other sets an IDbCommand's text and parameters
 * from an object's members. Columns and @parameters are matched to public instance fields or
 * properties by name, ignoring case, and values are converted to the member type before being set.
 * A reader delegate keeps the column names of the first reader seen for its key, so later readers
 * with the same command text, type and range reuse that mapping.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Mellivora
{
    /// <summary>
    /// 按语句和类型缓存的映射委托与命令填充委托
    /// </summary>
    public static class SqlDynamicCache
    {
        private static readonly ConcurrentDictionary<(Type, string, int, int), Delegate> readerCache = new();
        private static readonly ConcurrentDictionary<(Type, string, Type), Delegate> commandCache = new();

        /// <summary>
        /// 映射reader的全部列
        /// </summary>
        public static SqlDelegate<T>.GetReaderInstance GetReaderDelegate<T>(IDataReader reader, string commandText)
        {
            return GetReaderDelegate<T>(reader, commandText, 0, reader.FieldCount);
        }

        /// <summary>
        /// 只映射从startField起的length列
        /// </summary>
        public static SqlDelegate<T>.GetReaderInstance GetReaderDelegate<T>(IDataReader reader, string commandText, int startField, int length)
        {
            return (SqlDelegate<T>.GetReaderInstance)readerCache.GetOrAdd((typeof(T), commandText, startField, length), _ =>
            {
                // Each column index in the range is looked up by its name, and columns with no
                // member, or only a read-only property, are dropped. For SELECT [ID],[Name],[Name]
                // AS [Title],[Age] with start 2 and length 2, a Tag gets Title from column 2 and
                // Age from column 3.
                var setters = Enumerable.Range(startField, length)
                    .Select(i => (Index: i, Member: FindMember(typeof(T), reader.GetName(i))))
                    .Where(c => c.Member is FieldInfo || c.Member is PropertyInfo { CanWrite: true })
                    .Select(c => c.Member is FieldInfo field
                        ? (c.Index, Type: field.FieldType, Set: (Action<object, object>)field.SetValue)
                        : (c.Index, Type: ((PropertyInfo)c.Member).PropertyType, Set: (Action<object, object>)((PropertyInfo)c.Member).SetValue))
                    .ToArray();
                return new SqlDelegate<T>.GetReaderInstance(r =>
                {
                    // Needs a public parameterless constructor. The instance is held as object so
                    // that, for a struct T, the setters change the one boxed copy that is unboxed
                    // on return.
                    object instance = Activator.CreateInstance<T>();
                    foreach (var (index, type, set) in setters)
                    {
                        var value = r.GetValue(index);
                        // A database NULL leaves the member at its default: null for int?, 0 for
                        // int.
                        if (value is DBNull) continue;
                        set(instance, Convert(value, type));
                    }
                    return (T)instance;
                });
            });
        }

        /// <summary>
        /// 以value的成员填充语句中的@参数
        /// </summary>
        public static SqlDelegate<T>.GetInstanceCommand GetInstanceCommandDelegate<T>(string commandText, object value)
        {
            // The delegate type is part of the key, so the object and generic forms for the same
            // text and type never share an entry. A null value throws on GetType.
            return (SqlDelegate<T>.GetInstanceCommand)commandCache.GetOrAdd((typeof(SqlDelegate<T>.GetInstanceCommand), commandText, value.GetType()), _ =>
            {
                var fill = CommandFiller(commandText, value.GetType());
                return new SqlDelegate<T>.GetInstanceCommand((ref IDbCommand command, object instance) => fill(command, instance));
            });
        }

        /// <summary>
        /// 以T类型value的成员填充语句中的@参数
        /// </summary>
        public static SqlDelegate<T>.GetGenericCommand GetCommandGenericDelegate<T>(string commandText, T value)
        {
            return (SqlDelegate<T>.GetGenericCommand)commandCache.GetOrAdd((typeof(SqlDelegate<T>.GetGenericCommand), commandText, value.GetType()), _ =>
            {
                var fill = CommandFiller(commandText, value.GetType());
                return new SqlDelegate<T>.GetGenericCommand((ref IDbCommand command, T instance) => fill(command, instance));
            });
        }

        private static Action<IDbCommand, object> CommandFiller(string commandText, Type type)
        {
            // Each distinct @word, compared ignoring case, becomes a parameter only if the type
            // has a matching member. For UPDATE [student] SET [Age]=@Age WHERE [Name]=@Name with a
            // Student, that gives @Age and @Name.
            var parameters = Regex.Matches(commandText, @"@(\w+)").Select(m => m.Groups[1].Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(name => (Name: "@" + name, Member: FindMember(type, name)))
                .Where(p => p.Member != null)
                .ToArray();
            return (command, instance) =>
            {
                command.CommandText = commandText;
                // Clearing first lets one command be refilled for several values without keeping
                // the previous parameters.
                command.Parameters.Clear();
                foreach (var (name, member) in parameters)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = name;
                    // A null member is sent as DBNull.Value, ADO.NET's value for SQL NULL.
                    parameter.Value = (member is FieldInfo field ? field.GetValue(instance) : ((PropertyInfo)member).GetValue(instance)) ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
            };
        }

        private static MemberInfo FindMember(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            // A field wins over a property of the same name. A column name containing a space
            // matches nothing, so such columns need an alias.
            return (MemberInfo)type.GetField(name, flags) ?? type.GetProperty(name, flags);
        }

        /// <summary>
        /// 把标量结果转为T：无行或数据库NULL时为default(T)
        /// </summary>
        internal static T ConvertScalar<T>(object value)
        {
            return value == null || value is DBNull ? default(T) : (T)Convert(value, typeof(T));
        }

        private static object Convert(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // Nullable targets are converted to their underlying type: a SQLite integer read as
            // long becomes int for an int? member, and TEXT is parsed for a DateTime? member.
            return type.IsInstanceOfType(value) ? value : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
