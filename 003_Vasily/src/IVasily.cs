namespace Vasily
{
    /// <summary>
    /// 标记接口：VasilyHandler.Initialize 为实现它的类生成sql语句
    /// </summary>
    public interface IVasily
    {
    }
}
