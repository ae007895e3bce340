/*
 * Marks classes and members for VasilyHandler, which wraps each name in brackets, so names are
 * given bare and may contain spaces, as Page Count does. Only the first PrimaryKey member is used,
 * and several Repeate members are joined with AND. A Column name changes only the column;
 * @parameters keep the member name.
 */
using System;

namespace Vasily
{
    /// <summary>
    /// 表名，缺省为类名
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public string Name { get; }
        public TableAttribute(string name) { Name = name; }
    }
    /// <summary>
    /// 列名，缺省为成员名
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public string Name { get; }
        public ColumnAttribute(string name) { Name = name; }
    }
    /// <summary>
    /// 主键：不参与插入，作为更新和删除的条件
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute { }
    /// <summary>
    /// 查重字段：作为查重语句的条件
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class RepeateAttribute : Attribute { }
    /// <summary>
    /// 忽略：不参与任何语句
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute { }
}
