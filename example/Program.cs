/*
 * Creates a Book table with three rows and a stored procedure through one data source, then calls
 * the procedure through a fresh source and prints its rows, output count and return value,
 * blocking on each setup call so steps run in order.
 */
using System;
using System.Linq;
using Obnelio.AdoNet.MSSQL;

namespace Obnelio.Example
{
    static class Program
    {
        static void Main()
        {
            var setup = MsSqlDataSource.Create("Example");
            setup.SqlScriptNonQuery("CREATE TABLE dbo.Book (Id int IDENTITY(1,1) PRIMARY KEY, Title nvarchar(100), Year int)", null, null).Wait();
            // The anonymous object's properties a, b and c bind to @a, @b and @c.
            setup.SqlScriptNonQuery("INSERT INTO dbo.Book (Title, Year) VALUES (@a, 1866), (@b, 1869), (@c, 1877)", new { a = "Crime and Punishment", b = "War and Peace", c = "Anna Karenina" }, null).Wait();
            setup.SqlScriptNonQuery(@"CREATE PROCEDURE dbo.BooksSince
    @year int = 1800,
    @count int OUTPUT
AS
BEGIN
    SELECT Id, Title, Year FROM Book WHERE Year >= @year ORDER BY Year;
    SET @count = (SELECT COUNT(*) FROM Book WHERE Year >= @year);
    RETURN 1
END", null, null).Wait();

            // A new data source reads the metadata, the procedure included.
            var ds = MsSqlDataSource.Create("Example");
            // With year 1867 the procedure keeps the 1869 and 1877 rows, so count comes back as 2.
            var result = ds.SqlFetchTable("dbo.BooksSince", new { year = 1867 }).Result;
            foreach (var row in result.Data)
                Console.WriteLine(string.Join(" | ", row.Select(c => c.Key + "=" + c.Value)));
            Console.WriteLine("count (output) = " + result.GetParameterValue("count"));
            // Reads the procedure's RETURN 1 under the name _return.
            Console.WriteLine("return value = " + result.GetParameterValue("_return"));
        }
    }
}
