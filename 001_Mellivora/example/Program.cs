/*
 * Runs a short walk-through against a SQLite file. It creates the book table and fills Vasily's
 * statements for every IVasily class. It then adds three books, lists them and counts those titled
 * Alpha with the generated duplicate check. Finally it changes the first listed book, deletes the
 * last and lists the table again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Vasily;

namespace Mellivora.Example
{
    [Table("book")]
    public class Book : IVasily
    {
        [PrimaryKey]
        public int ID;
        [Repeate]
        public string Title;
        [Column("Page Count")]
        public int Pages;
    }

    /// <summary>
    /// Mellivora的简短示例：在SQLite文件数据库上增、查、改、删
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Without an argument, each run uses a new temp file. A path given as the first
            // argument is reused, and since the table is created only if missing, rows from
            // earlier runs stay and appear in the lists.
            var file = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "mellivora-" + Guid.NewGuid().ToString("N") + ".db");
            Console.WriteLine("Database: " + file);
            var connection = new SqliteConnection("Data Source=" + file);
            connection.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [book] ([ID] INTEGER PRIMARY KEY, [Title] TEXT, [Page Count] INTEGER)");

            VasilyHandler.Initialize("IVasily");
            connection.Add(new Book { Title = "Alpha", Pages = 120 });
            connection.Add(new Book { Title = "Beta", Pages = 80 });
            connection.Add(new Book { Title = "Gamma", Pages = 200 });
            var books = connection.Get<Book>().ToList();
            Print("Added:", books);
            // For Book this runs SELECT COUNT(*) FROM [book] WHERE [Title]=@Title, with @Title
            // taken from the new instance, so a fresh file prints 1.
            Console.WriteLine("Books titled Alpha: " + connection.ExecuteScalar_ByInstance(Sql<Book>.CheckRepeate, new Book { Title = "Alpha" }));

            books[0].Pages = 150;
            connection.Modify(books[0]);
            connection.Delete(books[books.Count - 1]);
            Print("After Modify and Delete:", connection.Get<Book>());
        }

        static void Print(string title, IEnumerable<Book> books)
        {
            Console.WriteLine(title);
            foreach (var book in books)
            {
                Console.WriteLine($"  {book.ID} {book.Title} {book.Pages}");
            }
        }
    }
}
