/*
 * Each closed T has its own copy of these static properties, and only code inside the Vasily
 * assembly can set them.
 */
namespace Vasily
{
    /// <summary>
    /// T的sql语句，由 VasilyHandler.Initialize 填充；未填充时为null
    /// </summary>
    public static class Sql<T>
    {
        public static string Select { get; internal set; }
        public static string Insert { get; internal set; }
        public static string Update { get; internal set; }
        public static string Delete { get; internal set; }
        public static string CheckRepeate { get; internal set; }
    }
}
