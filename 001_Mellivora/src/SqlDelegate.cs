using System.Data;

namespace Mellivora
{
    /// <summary>
    /// SqlDynamicCache 生成的委托类型
    /// </summary>
    public static class SqlDelegate<T>
    {
        /// <summary>
        /// 把reader的当前行映射为T
        /// </summary>
        public delegate T GetReaderInstance(IDataReader reader);
        /// <summary>
        /// 以任意对象的成员填充命令的语句和参数
        /// </summary>
        public delegate void GetInstanceCommand(ref IDbCommand command, object value);
        /// <summary>
        /// 以T的成员填充命令的语句和参数
        /// </summary>
        public delegate void GetGenericCommand(ref IDbCommand command, T value);
    }
}
