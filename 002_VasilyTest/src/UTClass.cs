/*
 * An xUnit test checks that, after Vasily is initialized, Test's duplicate-check SQL uses its
 * table name and its StudentId member.
 */
using Vasily;
using Xunit;

namespace VasilyTest
{
    public class UTClass
    {
        [Fact(DisplayName = "查重语句")]
        public void Test_Repeate()
        {
            VasilyHandler.Initialize("IVasily");
            var repeate = Sql<Model.Test>.CheckRepeate;
            Assert.Equal(repeate, "SELECT COUNT(*) FROM [tablename] WHERE [StudentId]=@StudentId");
        }
    }
}
