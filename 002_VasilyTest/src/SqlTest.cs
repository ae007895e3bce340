/*
 * Checks the statements VasilyHandler builds: aliases where a column name differs from its member,
 * the key left out of INSERT and SET and used in WHERE, and no statements for a class without
 * IVasily.
 */
using Vasily;
using Xunit;

namespace VasilyTest
{
    public class SqlTest
    {
        /// <summary>
        /// Carries Table and PrimaryKey but no IVasily, so Initialize skips it.
        /// </summary>
        [Table("other")]
        public class NotVasily
        {
            [PrimaryKey]
            public int ID;
        }

        [Fact]
        public void Statements_FollowAttributes()
        {
            // Each test calls Initialize itself, since xUnit sets no order between tests; a second
            // call writes the same strings again.
            VasilyHandler.Initialize("IVasily");
            Assert.Equal("SELECT [ID],[StudentId],[School Description] AS [Desc],[CreateTime],[Age],[Html Title] AS [Title],[UpdateTime] FROM [tablename]", Sql<Model.Test>.Select);
            Assert.Equal("INSERT INTO [tablename] ([StudentId],[School Description],[CreateTime],[Age],[Html Title],[UpdateTime]) VALUES (@StudentId,@Desc,@CreateTime,@Age,@Title,@UpdateTime)", Sql<Model.Test>.Insert);
            Assert.Equal("UPDATE [tablename] SET [StudentId]=@StudentId,[School Description]=@Desc,[CreateTime]=@CreateTime,[Age]=@Age,[Html Title]=@Title,[UpdateTime]=@UpdateTime WHERE [ID]=@ID", Sql<Model.Test>.Update);
            Assert.Equal("DELETE FROM [tablename] WHERE [ID]=@ID", Sql<Model.Test>.Delete);
        }

        [Fact]
        public void ClassWithoutInterface_GetsNoStatements()
        {
            VasilyHandler.Initialize("IVasily");
            Assert.Null(Sql<NotVasily>.Select);
            Assert.Null(Sql<NotVasily>.Delete);
        }
    }
}
