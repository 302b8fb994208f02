/*
 * Tests MsSqlDataSource against a SQL Server database reached through the SqlServer connection
 * string entry. The class fixture creates a Member table with two rows, a procedure with defaults,
 * an output parameter and a return value, and two functions, once for the whole class, and the
 * tests then reach them by name. They cover metadata lookup and refresh, calls by routine name,
 * conversion of parameter values, scripts with output values, several result sets, server time and
 * connection info.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Obnelio.AdoNet.Core;
using Obnelio.AdoNet.MSSQL;
using Xunit;

namespace Obnelio.Tests
{
    /// <summary>Objects created once through the library in the SQL Server stand-in.</summary>
    public class SqlServerObjects
    {
        public SqlServerObjects()
        {
            var ds = MsSqlDataSource.Create("SqlServer");
            ds.SqlScriptNonQuery("CREATE TABLE [dbo].[Member] (Id int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(50), Born datetime, Score float)", null, null).Wait();
            ds.SqlScriptNonQuery("INSERT INTO dbo.Member (Name, Born, Score) VALUES (N'Ann', '1990-05-01', 4.5), (N'Bob', NULL, NULL)", null, null).Wait();
            ds.SqlScriptNonQuery(@"CREATE PROCEDURE [dbo].[SaveMember]
    @name nvarchar(50) = N'Nobody',
    @born datetime = NULL,
    @score numeric(10,2) = 1.5,
    @active bit = 1,
    @tag varbinary(4) = 0x0A0B,
    @id int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO Member (Name, Born, Score) VALUES (@name, @born, @score);
    SET @id = @@IDENTITY;
    SELECT Id, Name, Born, Score FROM Member WHERE Id = @id;
    RETURN @id * 10
END", null, null).Wait();
            ds.SqlScriptNonQuery("CREATE FUNCTION dbo.AddUp (@a int, @b int = 10) RETURNS int AS BEGIN RETURN @a + @b END", null, null).Wait();
            ds.SqlScriptNonQuery("CREATE FUNCTION [dbo].[MembersNamed] (@name nvarchar(50)) RETURNS TABLE AS RETURN (SELECT Id, Name FROM Member WHERE Name = @name)", null, null).Wait();
        }
    }

    public class MsSqlDataSourceTests : IClassFixture<SqlServerObjects>
    {
        /// <summary>
        /// The raw string behind the same entry, used to test creation by connection string and
        /// caching per key.
        /// </summary>
        static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["SqlServer"].ConnectionString;

        [Fact]
        public void M1_CreateLoadsMetadataAndIsCachedInWebRequest()
        {
            // Creating by configuration name loads metadata straight away, including the database
            // name.
            var byName = MsSqlDataSource.Create("SqlServer");
            Assert.Equal("ObnelioTests", byName.MetaInfo.DatabaseInfo.Name);
            Assert.Equal("System.Data.SqlClient", byName.DbProviderName);
            Assert.True(byName.IsDbmsDataSource());
            var byString = MsSqlDataSource.Create(ConnectionString);
            Assert.NotSame(byName, byString);
            Assert.NotNull(byString.MetaInfo.FindDbObject("dbo.SaveMember", false));
            // Outside a web request each Create returns a new instance.
            Assert.NotSame(byString, MsSqlDataSource.Create(ConnectionString));

            // FromWebCache rejects a null second argument with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => AdoDataSourceExtensions.FromWebCache<MsSqlDataSource, SqlClientFactory, SqlParameter>(ConnectionString, null));
            // Within a request, Create with the same key returns the cached instance, while the
            // configuration name is a different key; the finally clears HttpContext.Current so
            // later tests run uncached.
            WebRequest.Begin();
            try
            {
                var cached = MsSqlDataSource.Create(ConnectionString);
                Assert.Same(cached, MsSqlDataSource.Create(ConnectionString));
                Assert.NotSame(cached, MsSqlDataSource.Create("SqlServer"));
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        [Fact]
        public void M2_Metadata()
        {
            var ds = MsSqlDataSource.Create("SqlServer");
            var meta = ds.MetaInfo;
            var save = meta.FindDbObject<SqlRoutine>("dbo.SaveMember", true);
            // Lookup tolerates brackets, a missing schema and different case, and returns the same
            // object each time.
            Assert.Same(save, meta.FindDbObject("[dbo].[SaveMember]", false));
            Assert.Same(save, meta.FindDbObject("savemember", false));
            Assert.Equal(DbObjectType.SqlProcedure, save.DbObjectType);
            Assert.Equal("[dbo].[SaveMember]", save.SqlCommand);
            Assert.Equal(new[] { "@name", "@born", "@score", "@active", "@tag", "@id" }, save.Parameters.Select(p => p.Name));
            // Defaults are parsed from the procedure text: N'Nobody' to a string, NULL to
            // DBNull.Value, numeric 1.5 to decimal, bit 1 to true and 0x0A0B to two bytes; @id
            // declares none, so its DefaultValue is DBNull.Value and IsHasDefaultValue is false.
            Assert.Equal(new object[] { "Nobody", DBNull.Value, 1.5m, true, new byte[] { 0x0A, 0x0B }, DBNull.Value }, save.Parameters.Select(p => p.DefaultValue));
            Assert.Equal(new[] { true, true, true, true, true, false }, save.Parameters.Select(p => p.IsHasDefaultValue));
            Assert.True(save.Parameters.Last().Is_Output);
            // nvarchar(50) gives a character maximum of 50.
            Assert.Equal(50, save.Parameters.First().CharacterMaximumLength);

            var addUp = meta.FindDbObject<SqlRoutine>("AddUp", false);
            Assert.Equal(DbObjectType.SqlScalarFunction, addUp.DbObjectType);
            // Scalar functions are called through SELECT with their parameter list, table
            // functions through SELECT * FROM, and procedures by bracketed name alone.
            Assert.Equal("SELECT [dbo].[AddUp] (@a, @b);", addUp.SqlCommand);
            Assert.Equal(10, addUp.Parameters.Single(p => p.Name == "@b").DefaultValue);
            Assert.Equal("SELECT * FROM [dbo].[MembersNamed] (@name);", meta.FindDbObject<SqlRoutine>("[dbo].[MembersNamed]", true).SqlCommand);

            // Three fixture routines, plus CountMembers when M2_RefreshMetadataSeesNewObjects has
            // already run; the table is not a routine and is not counted.
            Assert.InRange(meta.Count, 3, 4);
            Assert.Equal(new[] { "[dbo].[AddUp]" }, meta.GetDbObjects(DbObjectType.SqlScalarFunction).Select(o => o.SpecificName));
            Assert.Equal(meta.Count, meta.GetDbObjects<SqlRoutine>().Count());
            Assert.Null(meta.FindDbObject("dbo.Missing", false));
            Assert.Null(meta.FindDbObject<SqlRoutine>("Member", false));
            // With true as the second argument, an unknown name or a wrong schema throws
            // ArgumentException instead of giving null.
            Assert.Throws<ArgumentException>(() => meta.FindDbObject("Missing", true));
            Assert.Throws<ArgumentException>(() => meta.FindDbObject<SqlRoutine>("other.SaveMember", true));
            // The type code is trimmed before mapping, so " IF " is an inline table function; null
            // maps to Others.
            Assert.Equal(DbObjectType.SqlTableFunction, DbObject.GetSqlObjectType(" IF "));
            Assert.Equal(DbObjectType.Others, DbObject.GetSqlObjectType(null));
            // The fixture's objects were created moments ago, so the last structure change is
            // recent.
            Assert.InRange(meta.LastModifiedDbStructure().Result, DateTime.Now.AddMinutes(-10), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void M2_RefreshMetadataSeesNewObjects()
        {
            var ds = MsSqlDataSource.Create("SqlServer");
            Thread.Sleep(1100); // the structure's age is read in whole seconds
            // A refresh straight after the change still misses the new procedure; only after
            // waiting over four more seconds does the second refresh pick it up.
            ds.SqlScriptNonQuery("CREATE PROCEDURE dbo.CountMembers AS SELECT COUNT(*) FROM Member WHERE Id <= 2", null, null).Wait();
            ds.RefreshMetadata();
            Assert.Null(ds.MetaInfo.FindDbObject("CountMembers", false));
            Thread.Sleep(4300);
            int before = ds.MetaInfo.Count, least = before, done = 0;
            // Polls the object count until done is set and keeps the smallest seen; Volatile makes
            // the flag visible across threads.
            var reader = Task.Run(() => { while (Volatile.Read(ref done) == 0) least = Math.Min(least, ds.MetaInfo.DbObjects.Count()); });
            ds.RefreshMetadata();
            Volatile.Write(ref done, 1);
            reader.Wait(); // a reader during the refresh sees the whole old list or the new one
            Assert.Equal(before, least);
            Assert.NotNull(ds.MetaInfo.FindDbObject("CountMembers", false));
            // The new procedure is called by bare name and counts the two fixture rows.
            Assert.Equal(2, ds.SqlScalar<int>("CountMembers", null).Result);
        }

        [Fact]
        public void M3_TextCommandsWithInputValues()
        {
            var ds = MsSqlDataSource.Create("SqlServer");
            // Anonymous-object members become parameters; the null score writes NULL.
            Assert.Equal(1, ds.SqlNonQuery("UPDATE Member SET Score = @score WHERE Name = @name", new { name = "Bob", score = (double?)null }).Result);
            Assert.Equal("Ann", ds.SqlScalar("SELECT Name FROM Member WHERE Score > @min", new { min = 4 }).Result);
            // A dictionary works as input values as well.
            Assert.Equal(4.5, ds.SqlScalar<double>("SELECT Score FROM Member WHERE Id = @id", new Dictionary<string, object> { { "id", 1 } }).Result);
            var fetch = ds.SqlFetchScalar("SELECT COUNT(*) FROM Member WHERE Name IN (@a, @b)", new { a = "Ann", b = "Bob" }).Result;
            Assert.Equal(2, fetch.DataAs<int>());
            Assert.Equal("a", fetch.Parameters.First().Name);
            Assert.Equal(1, ds.SqlFetchNonQuery("UPDATE Member SET Score = 4.5 WHERE Id = @id", new { id = 1 }).Result.Data);
            var ann = ds.SqlFetchRecord<Person>("SELECT * FROM Member WHERE Name = @name", new { name = "Ann" }).Result;
            Assert.Equal(new DateTime(1990, 5, 1), ann.Born);
            Assert.Equal("Ann", ds.SqlFetchRecord("SELECT Name FROM Member WHERE Id = @id", new { id = 1 }).Result.Data["Name"]);
            Assert.Equal(new[] { "Ann", "Bob" }, ds.SqlFetchTable<Person>("SELECT * FROM Member WHERE Id <= @id ORDER BY Id", new { id = 2 }).Result.Select(m => m.Name));
            Assert.Equal(2, ds.SqlFetchTable("SELECT Id FROM Member WHERE Id <= @id", new { id = 2 }).Result.Count);
            var xml = ds.SqlFetch<FetchXmlData, XmlElement>("SELECT Name FROM Member WHERE Id = @id", new { id = 2 }).Result.Data;
            Assert.Equal("Bob", xml.InnerText);
            // Server errors surface as SqlException rather than a default value.
            Assert.Throws<SqlException>(() => ds.SqlScalar("SELECT * FROM Missing WHERE Id = @id", new { id = 1 }).GetAwaiter().GetResult());
        }

        [Fact]
        public void M4_ProcedureByNameWithDefaultsOutputAndReturnValue()
        {
            var ds = MsSqlDataSource.Create("SqlServer");
            // Only name and born are given, so score takes its default 1.5; the name is trimmed,
            // and a born value below the datetime lower bound is clamped to that bound.
            var result = ds.SqlFetchTable("dbo.SaveMember", new { name = "  Cid  ", born = new DateTime(1700, 1, 1) }).Result;
            var row = result.Data.Single();
            Assert.Equal("Cid", row["Name"]);
            Assert.Equal(new DateTime(1753, 1, 1), row["Born"]);
            Assert.Equal(1.5, row["Score"]);
            // The output @id and the return value, exposed as _return, are read by name without @;
            // the return is id times 10.
            var id = result.GetParameterValue<int>("id");
            Assert.Equal(row["Id"], id);
            Assert.Equal(id * 10, result.GetParameterValue<int>("_return"));
            Assert.Equal(ParameterDirection.Output, result.Parameters.Single(p => p.Name == "id").Direction);

            // ReturnParameterName renames the return value, and dictionary keys match parameter
            // names regardless of case.
            var options = new SqlProceduredOptions { ReturnParameterName = "status" };
            var named = ds.SqlFetchRecord("[dbo].[SaveMember]", new Dictionary<string, object> { { "NAME", "Dan" }, { "Score", 2 } }, options).Result;
            Assert.Equal("Dan", named.Data["Name"]);
            Assert.Equal(2.0, named.Data["Score"]);
            Assert.Equal(named.GetParameterValue<int>("id") * 10, named.GetParameterValue("STATUS"));
            // Null input leaves every parameter at its default.
            var nobody = ds.SqlFetchRecord<Person>("SaveMember", null).Result;
            Assert.Equal("Nobody", nobody.Name);
            Assert.Null(nobody.Born);
            // A return name that collides with @id is made unique as id0.
            var clash = ds.SqlFetchNonQuery("SaveMember", null, new SqlProceduredOptions { ReturnParameterName = "id" }).Result;
            Assert.Equal(clash.GetParameterValue<int>("id") * 10, clash.GetParameterValue("id0"));
            // Calling an unknown routine by name throws ArgumentException.
            Assert.Throws<ArgumentException>(() => ds.SqlNonQuery("dbo.Missing", null).GetAwaiter().GetResult());
        }

        [Fact]
        public void M4_ParameterValuesConvertedToTheParameterType()
        {
            // CreateSqlParameter trims strings, falls back to DefaultValue for null, and takes
            // Size from Max_Length.
            var name = new ParameterInfo { Name = "@name", SqlTypeName = "nvarchar", Max_Length = 100, DefaultValue = "Nobody", IsHasDefaultValue = true };
            Assert.Equal("Ann", name.CreateSqlParameter("  Ann ").Value);
            Assert.Equal("Nobody", name.CreateSqlParameter(null).Value);
            Assert.Equal(100, name.CreateSqlParameter("x").Size);
            // datetime values below the type's lower bound are clamped to it, and Is_Output makes
            // the direction Output.
            var born = new ParameterInfo { Name = "@born", SqlTypeName = "datetime", Is_Output = true, DefaultValue = DBNull.Value };
            Assert.Equal(new DateTime(1753, 1, 1), born.CreateSqlParameter("1600-05-05").Value);
            Assert.Equal(new DateTime(2000, 1, 2), born.CreateSqlParameter("2000-01-02").Value);
            Assert.Equal(ParameterDirection.Output, born.CreateSqlParameter(null).Direction);
            Assert.Equal(DBNull.Value, born.CreateSqlParameter(null).Value);
            Assert.Equal(new TimeSpan(10, 30, 0), new ParameterInfo { Name = "@at", SqlTypeName = "time" }.CreateSqlParameter("10:30").Value);
            var count = new ParameterInfo { Name = "@count", SqlTypeName = "int", DefaultValue = DBNull.Value };
            Assert.Equal(12, count.CreateSqlParameter("12").Value);
            // Text that cannot convert to int falls back to DefaultValue, here DBNull.Value.
            Assert.Equal(DBNull.Value, count.CreateSqlParameter("twelve").Value);
            // An xml parameter serializes the object to XML text with one element per property.
            var doc = new ParameterInfo { Name = "@doc", SqlTypeName = "xml" }.CreateSqlParameter(new { Id = 3 });
            Assert.Equal(SqlDbType.Xml, doc.SqlDbType);
            Assert.Equal("3", System.Xml.Linq.XElement.Parse((string)doc.Value).Element("Id").Value);
        }

        [Fact]
        public void M5_FunctionsByName()
        {
            var ds = MsSqlDataSource.Create("SqlServer");
            // @b is omitted, so its default 10 applies: 5 + 10 = 15; passing b gives 5 + 2 = 7.
            Assert.Equal(15, ds.SqlScalar<int>("dbo.AddUp", new { a = 5 }).Result);
            Assert.Equal(7, ds.SqlScalar<int>("[dbo].[AddUp]", new { a = 5, b = 2 }).Result);
            // The trailing space in the name still matches the first row.
            var table = ds.SqlFetchTable<Person>("MembersNamed", new { name = "Ann " }).Result;
            Assert.Equal(1, table.Single().Id);
        }

        [Fact]
        public void M6_ScriptsWithInputAndOutputValues()
        {
            var ds = MsSqlDataSource.Create("SqlServer");
            // The second object's members become output parameters, listed after the inputs. Two
            // rows have Id at most 2, so @total is 2 and Twice is 4.
            const string script = "SET @total = (SELECT COUNT(*) FROM Member WHERE Id <= @max); SELECT @total * 2 AS Twice";
            var scalar = ds.SqlScriptFetchScalar(script, new { max = 2 }, new { total = 0 }).Result;
            Assert.Equal(4, scalar.Data);
            Assert.Equal(2, scalar.GetParameterValue<int>("total"));
            Assert.Equal(ParameterDirection.Output, scalar.Parameters.Last().Direction);
            var results = new IDbFetchResult[]
            {
                ds.SqlScriptFetchRecord(script, new { max = 2 }, new { total = 0 }).Result,
                ds.SqlScriptFetchTable(script, new { max = 2 }, new { total = 0 }).Result,
                ds.SqlScriptFetch<FetchXmlData, XmlElement>(script, new { max = 2 }, new { total = 0 }).Result,
            };
            Assert.All(results, r => Assert.Equal(2, r.GetParameterValue<int>("total")));
            Assert.Equal(4, ds.SqlScriptScalar<int>(script, new { max = 2 }, new { total = 0 }).Result);
            object twice = ds.SqlScriptScalar(script, new { max = 2 }, new { total = 0 }).Result;
            Assert.Equal(4, twice);
            // The reported count is the single row changed by the UPDATE.
            Assert.Equal(1, ds.SqlScriptNonQuery("UPDATE Member SET Score = @score WHERE Id = @id; SET @done = 1", new { id = 2, score = 3.5 }, new { done = 0 }).Result);
            // Output values are looked up ignoring case.
            Assert.Equal(2, ds.SqlScriptFetchNonQuery("SET @id = (SELECT Id FROM Member WHERE Name = @name)", new { name = "Bob" }, new { id = 0 }).Result.GetParameterValue("ID"));
            Assert.Equal(new[] { 1L, 2L }, ds.SqlScriptFetchTable<Person>("SET @n = @max; SELECT Id FROM Member WHERE Id <= @n ORDER BY Id", new { max = 2 }, new { n = 0 }).Result.Select(m => m.Id));
            Assert.Equal("Ann", ds.SqlScriptFetchRecord<Person>("SET @n = 1; SELECT Name FROM Member WHERE Id = @n", null, new { n = 0 }).Result.Name);
        }

        [Fact]
        public void M7_SeveralResultSets()
        {
            var ds = MsSqlDataSource.Create("SqlServer");
            // Tables are addressed by index or its text form; an index past the end throws, or
            // with false as the second argument gives the last table, and a non-numeric name
            // throws or gives null.
            var sets = ds.SqlFetchMultiSet("SELECT Id, Name FROM Member WHERE Id <= @max ORDER BY Id; SELECT COUNT(*) AS Total FROM Member", new { max = 2 }).Result;
            Assert.Equal(2, sets.TableCount);
            Assert.Equal(new[] { "Ann", "Bob" }, sets.TableAs<Person>(0).Select(m => m.Name));
            Assert.Equal(2, sets.GetSingleTable("0").RowCount);
            Assert.Equal(typeof(int), sets.GetSingleTable(1).RawColumns["Total"]);
            Assert.Throws<ArgumentException>(() => sets.GetSingleTable(2));
            Assert.Same(sets.GetSingleTable(1), sets.GetSingleTable(5, false));
            Assert.Throws<ArgumentException>(() => sets.GetSingleTable("x"));
            Assert.Null(sets.GetSingleTable("x", false));
            Assert.Throws<ArgumentException>(() => sets.TableAs<Person>("x"));
            Assert.Null(sets.TableAs<Person>("x", false));

            // Output values also work alongside several result sets.
            var withOutput = ds.SqlFetchMultiSet("SET @count = 2; SELECT 1 AS A; SELECT 2 AS B; SELECT 3 AS C", null, new { count = 0 }).Result;
            Assert.Equal(3, withOutput.TableCount);
            Assert.Equal(3, withOutput.GetSingleTable("2").Rows.Single()["C"]);
            Assert.Equal(2, withOutput.GetParameterValue<int>("count"));
        }

        [Fact]
        public void M8_M9_ServerTimeAndConnectionStringInfo()
        {
            // Both server clocks must be within a minute of this machine's clock.
            var ds = MsSqlDataSource.Create(ConnectionString);
            Assert.InRange(ds.GetUtcDateTime().Result, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            Assert.InRange(ds.GetLocalDateTime().Result, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            // The info includes the server's data source and a Password entry.
            var info = ds.GetConnectionStringInfo();
            Assert.Contains(new SqlConnectionStringBuilder(ConnectionString).DataSource, info);
            Assert.DoesNotContain("Stand-in-1", info);
            Assert.Contains("Password", info);
        }
    }
}
