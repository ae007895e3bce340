/*
 * Tests the Mellivora connection extensions against a student table whose statements Vasily
 * generates from the Student class. The constructor fills those statements, creates the table and
 * adds two rows, a aged 10 and b aged 20, which get IDs 1 and 2. The tests read and change those
 * rows through raw SQL, through anonymous or Student parameter objects, and through the generated
 * statements. Along the way they check column ranges, the order of multi-value results and how
 * NULL maps to defaults.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Vasily;
using Xunit;

namespace Mellivora.Test
{
    /// <summary>
    /// Name is the duplicate-check member, so CheckRepeate counts rows with a given Name. Birthday
    /// lives in the column Birth Day and is read back through an alias.
    /// </summary>
    [Table("student")]
    public class Student : IVasily
    {
        [PrimaryKey]
        public int ID;
        [Repeate]
        public string Name;
        public int? Age;
        [Column("Birth Day")]
        public DateTime? Birthday;
    }

    /// <summary>
    /// Has no IVasily, so it gets no statements and serves only as a target for raw queries; its
    /// int Age cannot hold NULL.
    /// </summary>
    public class Tag
    {
        public string Title;
        public int Age;
    }

    /// <summary>
    /// Each test gets a new SQLite file database, because the extension methods close a connection that they opened after each call.
    /// </summary>
    public class ExtensionTest : IDisposable
    {
        /// <summary>
        /// Leaves out Birth Day, so Birthday stays null in rows read with it.
        /// </summary>
        private const string Columns = "SELECT [ID],[Name],[Age] FROM [student]";
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly SqliteConnection connection;

        public ExtensionTest()
        {
            VasilyHandler.Initialize("IVasily");
            // Pooling is off, so disposing the connection releases the file before the folder is
            // deleted.
            connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "test.db") + ";Pooling=False");
            connection.ExecuteNonQuery("CREATE TABLE [student] ([ID] INTEGER PRIMARY KEY, [Name] TEXT, [Age] INTEGER, [Birth Day] TEXT)");
            connection.Add(new Student { Name = "a", Age = 10 });
            connection.Add(new Student { Name = "b", Age = 20 });
        }

        public void Dispose()
        {
            connection.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RawQuery_MapsRowsAndColumnRanges()
        {
            var all = connection.GetCollection<Student>(Columns + " ORDER BY [ID]").ToList();
            Assert.Equal(new[] { "a", "b" }, all.Select(s => s.Name));
            Assert.Equal(new int?[] { 10, 20 }, all.Select(s => s.Age));

            var sql = "SELECT [ID],[Name],[Name] AS [Title],[Age] FROM [student] ORDER BY [ID]";
            // The columns are ID, Name, Title, Age. Student maps fields 0 and 1 and keeps Age
            // null, while Tag maps fields 2 and 3.
            var students = connection.GetCollection<Student>(sql, 0, 2).ToList();
            var tags = connection.GetCollection<Tag>(sql, 2, 2).ToList();
            Assert.Equal(new[] { "a", "b" }, students.Select(s => s.Name));
            Assert.All(students, s => Assert.Null(s.Age));
            Assert.Equal(new[] { "a", "b" }, tags.Select(t => t.Title));
            Assert.Equal(new[] { 10, 20 }, tags.Select(t => t.Age));
        }

        [Fact]
        public void RawCommands_ReturnCountsAndScalars()
        {
            // SQLite returns COUNT and SUM as 64-bit integers, so the untyped scalar is compared
            // with long values.
            Assert.Equal(2L, connection.ExecuteScalar("SELECT COUNT(*) FROM [student]"));
            Assert.Equal(30L, connection.ExecuteScalar<long>("SELECT SUM([Age]) FROM [student]"));
            Assert.Equal(2, connection.ExecuteScalar<int>("SELECT COUNT(*) FROM [student]"));
            // No row matches, so the typed scalar falls back to default(int).
            Assert.Equal(0, connection.ExecuteScalar<int>("SELECT [Age] FROM [student] WHERE [ID]=0"));
            Assert.Null(connection.ExecuteScalar<string>("SELECT NULL"));
            Assert.Equal(2, connection.ExecuteNonQuery("DELETE FROM [student]"));
        }

        [Fact]
        public void QueryByInstance_FillsParameters()
        {
            var older = connection.GetCollection_ByInstance<Student>(Columns + " WHERE [Age]>@Age", new { Age = 5 });
            // Both rows are older than 5; the names are sorted because the query has no ORDER BY.
            Assert.Equal(new[] { "a", "b" }, older.Select(s => s.Name).OrderBy(n => n));
            Assert.Equal(20, connection.GetSingle_ByInstance<Student>(Columns + " WHERE [Name]=@Name", new { Name = "b" }).Age);
            Assert.Null(connection.GetSingle_ByInstance<Student>(Columns + " WHERE [Name]=@Name", new { Name = "z" }));

            // Only the Name column is mapped, so ID keeps 0 and Age stays null even though both
            // were selected.
            var ranged = connection.GetCollection_ByInstance<Student>(Columns + " WHERE [Age]>@Age", new { Age = 15 }, 1, 1).Single();
            Assert.Equal("b", ranged.Name);
            Assert.Equal(0, ranged.ID);
            Assert.Null(ranged.Age);
            Assert.Equal("a", connection.GetSingle_ByInstance<Student>(Columns + " WHERE [Age]<@Age", new { Age = 15 }, 1, 1).Name);
            // No row is younger than 5, so the single lookup yields null.
            Assert.Null(connection.GetSingle_ByInstance<Student>(Columns + " WHERE [Age]<@Age", new { Age = 5 }, 1, 1));
        }

        [Fact]
        public void MultiQueryByInstance_KeepsInputOrder()
        {
            var values = new object[] { new { Name = "b" }, new { Name = "z" }, new { Name = "a" } };
            var sql = Columns + " WHERE [Name]=@Name";
            // z matches nothing and adds no row; the others come back in input order, b before a.
            Assert.Equal(new[] { 20, 10 }, connection.GetMultiCollection_ByInstance<Student>(sql, values).Select(s => s.Age.Value));
            var ranged = connection.GetMultiCollection_ByInstance<Student>(sql, values, 1, 1).ToList();
            Assert.Equal(new[] { "b", "a" }, ranged.Select(s => s.Name));
            Assert.All(ranged, s => Assert.Null(s.Age));
        }

        [Fact]
        public void NonQueryByInstance_ReturnsRowsAndUnchangedValues()
        {
            // Only @Age and @Name are parameters, so the ID and Birthday of the Student values are
            // never sent.
            var sql = "UPDATE [student] SET [Age]=@Age WHERE [Name]=@Name";
            Assert.Equal(1, connection.ExecuteNonQuery_ByInstance(sql, new Student { Name = "a", Age = 11 }));
            var missing = new Student { Name = "z", Age = 1 };
            var unchanged = connection.ExecuteMultiNonQuery_ByInstance(sql, new[] { new Student { Name = "b", Age = 21 }, missing });
            // The value whose update touched no row is handed back as the same instance.
            Assert.Same(missing, unchanged.Single());
            Assert.Equal(new int?[] { 11, 21 }, connection.GetCollection<Student>(Columns + " ORDER BY [ID]").Select(s => s.Age));
        }

        [Fact]
        public void ScalarByInstance_ReturnsOneResultPerValue()
        {
            var sql = "SELECT [Age] FROM [student] WHERE [Name]=@Name";
            Assert.Equal(10L, connection.ExecuteScalar_ByInstance(sql, new Student { Name = "a" }));
            Assert.Equal(20L, connection.ExecuteScalar_ByInstance<long, Student>(sql, new Student { Name = "b" }));
            var values = new[] { new Student { Name = "b" }, new Student { Name = "z" }, new Student { Name = "a" } };
            // The value with no matching row yields null in the untyped list and 0 when converted
            // to int.
            Assert.Equal(new object[] { 20L, null, 10L }, connection.ExecuteMultiScalar_ByInstance(sql, values));
            Assert.Equal(new[] { 20, 0, 10 }, connection.ExecuteMultiScalar_ByInstance<int, Student>(sql, values));
            Assert.Equal(0, connection.ExecuteScalar_ByInstance<int, Student>(sql, new Student { Name = "z" }));
            var counts = new[] { new Student { Name = "b" }, new Student { Name = "z" } };
            // CheckRepeate counts rows with the same Name: one b and no z.
            Assert.Equal(new[] { 1L, 0L }, connection.ExecuteMultiScalar_ByInstance<long, Student>(Sql<Student>.CheckRepeate, counts));
        }

        [Fact]
        public void OpenConnection_IsLeftOpen()
        {
            // The test opens the connection itself, so each call below is expected to leave it
            // open.
            connection.Open();
            var sql = Columns + " WHERE [Name]=@Name";
            var a = new Student { Name = "a" };
            var calls = new Action[]
            {
                () => connection.GetCollection<Student>(Columns),
                () => connection.GetCollection<Student>(Columns, 1, 1),
                () => connection.GetCollection_ByInstance<Student>(sql, a),
                () => connection.GetCollection_ByInstance<Student>(sql, a, 1, 1),
                () => connection.GetSingle_ByInstance<Student>(sql, a),
                () => connection.GetSingle_ByInstance<Student>(sql, a, 1, 1),
                () => connection.GetMultiCollection_ByInstance<Student>(sql, new object[] { a, a }),
                () => connection.GetMultiCollection_ByInstance<Student>(sql, new object[] { a, a }, 1, 1),
                () => connection.Modify(connection.Get<Student>().First()),
                () => connection.ExecuteMultiNonQuery_ByInstance(sql, new[] { a }),
                () => connection.ExecuteScalar_ByInstance(sql, a),
                () => connection.ExecuteScalar_ByInstance<long, Student>(sql, a),
                () => connection.ExecuteMultiScalar_ByInstance(sql, new[] { a }),
                () => connection.ExecuteMultiScalar_ByInstance<long, Student>(sql, new[] { a }),
            };
            foreach (var call in calls)
            {
                call();
                Assert.Equal(ConnectionState.Open, connection.State);
            }
        }

        [Fact]
        public void Curd_AddGetModifyDelete()
        {
            // The birthday goes through the Birth Day TEXT column and must come back equal,
            // seconds included.
            var birthday = new DateTime(2001, 2, 3, 4, 5, 6);
            Assert.Equal(1, connection.Add(new Student { Name = "c", Age = 30, Birthday = birthday }));
            var c = connection.Get<Student>().Single(s => s.Name == "c");
            Assert.Equal(birthday, c.Birthday);
            Assert.Equal(30, c.Age);

            c.Age = 31;
            Assert.Equal(1, connection.Modify(c));
            // Deleting a leaves b and c, and ordering by ID puts b first.
            Assert.Equal(1, connection.Delete(connection.Get<Student>().Single(s => s.Name == "a")));
            var rest = connection.Get<Student>().OrderBy(s => s.ID).ToList();
            Assert.Equal(new[] { "b", "c" }, rest.Select(s => s.Name));
            Assert.Equal(new int?[] { 20, 31 }, rest.Select(s => s.Age));
            Assert.Equal(birthday, rest[1].Birthday);
        }

        [Fact]
        public void NullValues_GoAsNullAndComeBackAsDefault()
        {
            // Nulls are stored as SQL NULL, and this third row gets ID 3.
            connection.Add(new Student { Name = null, Age = null, Birthday = null });
            var empty = connection.Get<Student>().Single(s => s.ID == 3);
            Assert.Null(empty.Name);
            Assert.Null(empty.Age);
            Assert.Null(empty.Birthday);
            Assert.Equal(1L, connection.ExecuteScalar("SELECT COUNT(*) FROM [student] WHERE [Age] IS NULL AND [Name] IS NULL"));
            // Tag.Age is a plain int, so the NULL age of the third row reads as 0.
            Assert.Equal(new[] { 10, 20, 0 }, connection.GetCollection<Tag>("SELECT [Age] FROM [student] ORDER BY [ID]").Select(t => t.Age));
        }
    }
}
