/*
 * Initializes Vasily, prints whether Test's duplicate-check SQL matches the expected text, prints
 * its select SQL, then waits for a key.
 */
using System;
using System.Linq;
using Vasily;

namespace VasilyTest
{
    class Program
    {
        static void Main(string[] args)
        {
            VasilyHandler.Initialize("IVasily");
            var repeate = Sql<Model.Test>.CheckRepeate;
            Console.WriteLine(repeate == "SELECT COUNT(*) FROM [tablename] WHERE [StudentId]=@StudentId");
            Console.WriteLine(Sql<Model.Test>.Select);
            Console.ReadKey();
        }
    }
}
