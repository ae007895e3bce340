/*
 * Fills Sql<T> for classes found by reflection. Initialize walks every type in the assemblies
 * already loaded and, for each non-generic class with an interface of the given name, calls
 * Fill<T>. Fill<T> turns public instance fields, then properties, into bracketed column lists,
 * leaving out members marked Ignore.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Vasily
{
    /// <summary>
    /// 根据特性生成sql语句
    /// </summary>
    public static class VasilyHandler
    {
        /// <summary>
        /// 为已加载程序集中实现了名为interfaceName的接口的每个类填充Sql&lt;T&gt;
        /// </summary>
        public static void Initialize(string interfaceName)
        {
            // Fill is generic so that each class writes its own Sql<T>; MakeGenericMethod closes
            // it over each type found.
            var fill = typeof(VasilyHandler).GetMethod(nameof(Fill), BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (var type in assembly.GetTypes())
                {
                    // The interface is matched by name only. Open generic classes are skipped
                    // because Fill<T> cannot be closed over them.
                    if (type.IsClass && !type.ContainsGenericParameters && type.GetInterface(interfaceName) != null)
                    {
                        fill.MakeGenericMethod(type).Invoke(null, null);
                    }
                }
            }
        }

        private static void Fill<T>()
        {
            var type = typeof(T);
            var table = "[" + (type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name) + "]";
            var members = type.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>()
                .Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                .Where(m => m.GetCustomAttribute<IgnoreAttribute>() == null)
                .Select(m => new
                {
                    m.Name,
                    Column = "[" + (m.GetCustomAttribute<ColumnAttribute>()?.Name ?? m.Name) + "]",
                    Key = m.GetCustomAttribute<PrimaryKeyAttribute>() != null,
                    Repeate = m.GetCustomAttribute<RepeateAttribute>() != null
                }).ToList();
            var key = members.FirstOrDefault(m => m.Key);
            var values = members.Where(m => !m.Key).ToList();

            // A member whose column name differs is aliased back to its own name, as in [Page
            // Count] AS [Pages] for Book, so readers can map columns by member name.
            Sql<T>.Select = "SELECT " + string.Join(",", members.Select(m => m.Column == "[" + m.Name + "]" ? m.Column : m.Column + " AS [" + m.Name + "]")) + " FROM " + table;
            Sql<T>.Insert = "INSERT INTO " + table + " (" + string.Join(",", values.Select(m => m.Column)) + ") VALUES (" + string.Join(",", values.Select(m => "@" + m.Name)) + ")";
            // Without a PrimaryKey member, Update and Delete are never assigned and stay null on a
            // first run.
            if (key != null)
            {
                var where = " WHERE " + key.Column + "=@" + key.Name;
                Sql<T>.Update = "UPDATE " + table + " SET " + string.Join(",", values.Select(m => m.Column + "=@" + m.Name)) + where;
                Sql<T>.Delete = "DELETE FROM " + table + where;
            }
            if (members.Any(m => m.Repeate))
            {
                Sql<T>.CheckRepeate = "SELECT COUNT(*) FROM " + table + " WHERE " + string.Join(" AND ", members.Where(m => m.Repeate).Select(m => m.Column + "=@" + m.Name));
            }
        }
    }
}
