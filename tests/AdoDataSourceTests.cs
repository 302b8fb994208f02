/*
 * Exercises AdoDataSource with xUnit against throwaway SQLite files. Tests call NewSource for a
 * fresh person table with three rows, ids 1 to 3 with only the second Score NULL, then drive the
 * command, fetch, conversion, transaction, event and schema APIs through it. The classes ahead of
 * the tests are fixtures for mapping and for the class rules in C8 and C13.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Obnelio.AdoNet.Core;
using Xunit;

namespace Obnelio.Tests
{
    /// <summary>
    /// Mapping target for rows; the nullable Born and Score accept NULL columns.
    /// </summary>
    public class Person
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public DateTime? Born { get; set; }
        public double? Score { get; set; }
    }

    /// <summary>
    /// The attribute carries the provider name that GetProviderNameFromAttribute reads in C13. The
    /// constructor is private, so the tests obtain instances only through
    /// AdoDataSourceExtensions.Create.
    /// </summary>
    [DataSourceInfo("Mono.Data.Sqlite")]
    public class SqliteDataSource : DbmsDataSource<DbProviderFactory, DbParameter>
    {
        SqliteDataSource(string nameOrConnectionString) : base(typeof(SqliteDataSource), nameOrConnectionString) { }
        public override DbParameter CreateDbParameter(ParameterDirection direction, string name, object value)
        {
            var p = DbProvider.CreateParameter();
            p.Direction = direction;
            // The @ is added here, so callers pass bare names from anonymous objects; null becomes
            // DBNull.Value, which C13's b IS NULL query relies on.
            p.ParameterName = "@" + name;
            p.Value = value ?? DBNull.Value;
            return p;
        }
        public override IEnumerable<DbParameter> CreateSqlRoutineParameters(object inputValues, DbCommandOptions options, ref string specificName) { throw new NotSupportedException(); }
        public override void RefreshMetadata() { }
        public override Task<DateTime> GetUtcDateTime() { throw new NotSupportedException(); }
        public override Task<DateTime> GetLocalDateTime() { throw new NotSupportedException(); }
        public override string GetConnectionStringInfo() { return _connectionString; }
    }

    /// <summary>
    /// Only a is a public instance property; b is static, so C13 expects a to be the only parameter
    /// taken from a Filter.
    /// </summary>
    public class Filter
    {
        public long a { get; set; }
        public static string b { get; set; } = "static";
    }

    /// <summary>
    /// Carries no DataSourceInfo, so reading its provider name throws ArgumentNullException in C13;
    /// EmptyAttributeSource below does the same with an empty name.
    /// </summary>
    public class NoAttributeSource : AdoDataSource { }

    /// <summary>
    /// Exposes the protected BuildConnectionString so C8 can see how command options rewrite a
    /// connection string per provider.
    /// </summary>
    public class ConnectionStringProbe : AdoDataSource
    {
        public ConnectionStringProbe(string connectionString, string providerName) : base(connectionString, providerName) { }
        public string Build(DbCommandOptions options) { return BuildConnectionString(GetDbProvider().CreateConnection(), options); }
    }

    [DataSourceInfo("")]
    public class EmptyAttributeSource : AdoDataSource { }

    public class AdoDataSourceTests
    {
        /// <summary>
        /// A GUID-named temp file gives each call its own database, so tests never see each other's
        /// rows; INTEGER PRIMARY KEY assigns ids 1, 2 and 3 in insert order.
        /// </summary>
        static AdoDataSource NewSource()
        {
            var file = Path.Combine(Path.GetTempPath(), "obnelio-" + Guid.NewGuid().ToString("N") + ".sqlite");
            var ds = new AdoDataSource("Data Source=" + file, "Mono.Data.Sqlite");
            ds.SqlNonQuery(CommandType.Text, "CREATE TABLE person (Id INTEGER PRIMARY KEY, Name TEXT, Score REAL)", null).Wait();
            ds.SqlNonQuery(CommandType.Text, "INSERT INTO person (Name, Score) VALUES ('Ann', 1.5), ('Bob', NULL), ('Cid', 3)", null).Wait();
            return ds;
        }

        /// <summary>
        /// The name is kept as given, so callers write the @ themselves; fetch results still report
        /// it without the @.
        /// </summary>
        static DbParameter Parameter(AdoDataSource ds, string name, object value)
        {
            var p = ds.GetDbProvider().CreateParameter();
            p.ParameterName = name;
            p.Value = value ?? DBNull.Value;
            return p;
        }

        /// <summary>
        /// SQLite returns COUNT(*) as a long (see C3), so the typed SqlScalar converts it to int.
        /// </summary>
        static int Count(AdoDataSource ds)
        {
            return ds.SqlScalar<int>(CommandType.Text, "SELECT COUNT(*) FROM person", null).Result;
        }

        [Fact]
        public void C1_OpenByConnectionStringOrConfigName()
        {
            var ds = NewSource();
            Assert.Equal("Mono.Data.Sqlite", ds.DbProviderName);
            Assert.Equal("SqliteFactory", ds.GetDbProvider().GetType().Name);

            // SqliteDb names a connectionStrings entry whose provider is used; a second argument
            // given with a configuration name is ignored, as the next lines show.
            var byName = new AdoDataSource("SqliteDb");
            Assert.Equal("Mono.Data.Sqlite", byName.DbProviderName);
            Assert.Equal(1, byName.SqlScalar<int>(CommandType.Text, "SELECT 1", null).Result);
            Assert.Equal("Mono.Data.Sqlite", new AdoDataSource("SqliteDb", "ignored").DbProviderName);

            Assert.Throws<ArgumentNullException>(() => new AdoDataSource(""));
            Assert.Throws<ArgumentNullException>(() => new AdoDataSource("Data Source=x", null));
        }

        [Fact]
        public void C2_NonQueryAndFetchNonQuery()
        {
            var ds = NewSource();
            // Only the first and third rows have Score above 1, hence 2 affected rows.
            Assert.Equal(2, ds.SqlNonQuery(CommandType.Text, "UPDATE person SET Score = 0 WHERE Score > 1", null).Result);
            var result = ds.SqlFetchNonQuery(CommandType.Text, "INSERT INTO person (Name)\r\n VALUES (@name)", new[] { Parameter(ds, "@name", "Dan") }).Result;
            Assert.Equal(1, result.Data);
            Assert.True(result.IsSuccess);
            // The command text with its CRLF and indentation is reported collapsed onto one line,
            // and parameter names come back without @.
            Assert.Equal("INSERT INTO person (Name) VALUES (@name)", result.GetCommandText());
            Assert.Equal("name", result.Parameters.Single().Name);
            Assert.Equal(4, Count(ds));
        }

        [Fact]
        public void C3_Scalars()
        {
            var ds = NewSource();
            // Untyped, the scalar keeps the provider's long; typed as string it is converted to
            // "3".
            Assert.Equal(3L, ds.SqlScalar(CommandType.Text, "SELECT COUNT(*) FROM person", null).Result);
            Assert.Equal("3", ds.SqlScalar<string>(CommandType.Text, "SELECT COUNT(*) FROM person", null).Result);
            var score = ds.SqlFetchScalar(CommandType.Text, "SELECT Score FROM person WHERE Name = @n", new[] { Parameter(ds, "@n", "Ann") }).Result;
            Assert.False(score.IsEmpty);
            Assert.Equal(1.5m, score.DataAs<decimal>());
            var missing = ds.SqlFetchScalar(CommandType.Text, "SELECT Score FROM person WHERE Name = 'Bob'", null).Result;
            // A NULL value counts as empty, and converting it to a nullable type gives null.
            Assert.True(missing.IsEmpty);
            Assert.Null(missing.DataAs<double?>());
            Assert.ThrowsAny<Exception>(() => ds.SqlScalar<int>(CommandType.Text, "SELECT 'text'", null).GetAwaiter().GetResult());
        }

        [Fact]
        public void C4_OneRecord()
        {
            var ds = NewSource();
            var record = ds.SqlFetchRecord(CommandType.Text, "SELECT * FROM person ORDER BY Id", null).Result;
            Assert.Equal(3, record.Count);
            Assert.False(record.IsEmpty);
            Assert.Equal("Ann", record.Data["Name"]);
            Assert.Equal("Ann", record.DatasAs<Person>().Name);
            var bob = ds.SqlFetchRecord<Person>(CommandType.Text, "SELECT * FROM person WHERE Name = 'Bob'", null).Result;
            Assert.Equal(2, bob.Id);
            Assert.Null(bob.Score);
            var none = ds.SqlFetchRecord(CommandType.Text, "SELECT * FROM person WHERE Id < 0", null).Result;
            Assert.True(none.IsEmpty);
            Assert.Equal(0, none.Count);
            // Both sides of the self join have a Name column; the second is exposed as Name1. Row
            // a.Id 1 pairs with b.Id 2.
            var pair = ds.SqlFetchRecord(CommandType.Text, "SELECT * FROM person a JOIN person b ON b.Id = a.Id + 1 ORDER BY a.Id", null).Result;
            Assert.Equal(new object[] { "Ann", "Bob" }, new[] { pair.Data["Name"], pair.Data["Name1"] });
        }

        [Fact]
        public void C5_Table()
        {
            var ds = NewSource();
            var table = ds.SqlFetchTable(CommandType.Text, "SELECT * FROM person ORDER BY Id", null).Result;
            Assert.Equal(3, table.Count);
            Assert.False(table.IsEmpty);
            // Raw row data keeps NULL as DBNull.Value, while the mapped Person in C4 gets null.
            Assert.Equal(DBNull.Value, table.Data.ElementAt(1)["Score"]);
            Assert.Equal(new[] { "Ann", "Bob", "Cid" }, table.DataAs<Person>().Select(p => p.Name));
            Assert.Equal("Ann", table.FirstAs<Person>().Name);
            var people = ds.SqlFetchTable<Person>(CommandType.Text, "SELECT * FROM person WHERE Score IS NOT NULL ORDER BY Id", null).Result;
            // The NULL-score row is filtered out, leaving scores 1.5 and 3.
            Assert.Equal(new double?[] { 1.5, 3 }, people.Select(p => p.Score));
            Assert.True(ds.SqlFetchTable(CommandType.Text, "SELECT * FROM person WHERE Id < 0", null).Result.IsEmpty);
            var pairs = ds.SqlFetchTable(CommandType.Text, "SELECT a.Name, b.Name FROM person a JOIN person b ON b.Id = a.Id + 1 ORDER BY a.Id", null).Result;
            // Pairs (1, 2) and (2, 3) put the second and third names under Name1.
            Assert.Equal(new object[] { "Bob", "Cid" }, pairs.Data.Select(r => r["Name1"]));
        }

        [Fact]
        public void C6_Xml()
        {
            var ds = NewSource();
            // FetchXmlData yields one child element per row, with one element per column.
            var data = ds.SqlFetch<FetchXmlData, XmlElement>(CommandType.Text, "SELECT Id, Name FROM person ORDER BY Id", null).Result.Data;
            Assert.Equal(3, data.ChildNodes.Count);
            Assert.Equal("Bob", data.ChildNodes[1]["Name"].InnerText);
            // FetchXmlSchema yields an XML schema describing the result columns rather than the
            // rows.
            var schema = ds.SqlFetch<FetchXmlSchema, XmlElement>(CommandType.Text, "SELECT Id, Name FROM person", null).Result.Data;
            Assert.Equal("schema", schema.LocalName);
            Assert.Contains("name=\"Name\"", schema.OuterXml);
        }

        [Fact]
        public void C7_ParametersOfFetchResult()
        {
            var ds = NewSource();
            // Score above 1 keeps the first and third rows and the name filter drops the first, so
            // one row remains.
            var result = ds.SqlFetchTable(CommandType.Text, "SELECT * FROM person WHERE Score > @min AND Name <> @name",
                new[] { Parameter(ds, "@min", 1), Parameter(ds, "@name", "Ann") }).Result;
            Assert.Equal("Cid", result.Data.Single()["Name"]);
            // Parameter names lose the @ and keep their original values and types.
            Assert.Equal(new Dictionary<string, object> { { "min", 1 }, { "name", "Ann" } }, result.GetAllParameters());
            Assert.Equal(2, result.GetParameters(ParameterDirection.Input).Count);
            Assert.Empty(result.GetParameters(ParameterDirection.Output));
            // Lookups ignore case; a typed lookup converts, a value that cannot convert, such as
            // the name as int, gives 0 instead of throwing, and an unknown name gives null.
            Assert.Equal("Ann", result.GetParameterValue("NAME"));
            Assert.Equal("1", result.GetParameterValue<string>("Min"));
            Assert.Equal(0, result.GetParameterValue<int>("name"));
            Assert.Null(result.GetParameterValue("absent"));
        }

        [Fact]
        public void C8_TransactionCommitsOrRollsBack()
        {
            var ds = NewSource();
            // With a transaction, a batch whose second statement fails is rolled back whole, so
            // the count stays 4; without one the first INSERT persists and the count rises to 5.
            var options = new DbCommandOptions { IsUseTransaction = true, TransactionIsolationLevel = IsolationLevel.Serializable, Timeout = 30 };
            Assert.Equal(1, ds.SqlNonQuery(CommandType.Text, "INSERT INTO person (Name) VALUES ('Dan')", null, options).Result);
            Assert.Equal(4, Count(ds));
            const string failing = "INSERT INTO person (Name) VALUES ('Eve'); INSERT INTO missing VALUES (1)";
            Assert.ThrowsAny<DbException>(() => ds.SqlNonQuery(CommandType.Text, failing, null, options).GetAwaiter().GetResult());
            Assert.Equal(4, Count(ds));
            Assert.ThrowsAny<DbException>(() => ds.SqlNonQuery(CommandType.Text, failing, null).GetAwaiter().GetResult());
            Assert.Equal(5, Count(ds));
            // Snapshot isolation is refused with ArgumentException, leaving the count unchanged.
            var unsupported = new DbCommandOptions { IsUseTransaction = true, TransactionIsolationLevel = IsolationLevel.Snapshot };
            Assert.Throws<ArgumentException>(() => ds.SqlNonQuery(CommandType.Text, "DELETE FROM person", null, unsupported).GetAwaiter().GetResult());
            Assert.Equal(5, Count(ds));

            // OnStartDbCommandEvent reports the timeout applied: a requested 2 is raised to 5
            // while 40 is kept.
            var timeouts = new List<int>();
            ds.OnStartDbCommandEvent += (sender, e) => timeouts.Add(e.CommandTimeout);
            ds.SqlScalar(CommandType.Text, "SELECT 1", null, new DbCommandOptions { Timeout = 2 }).Wait();
            ds.SqlScalar(CommandType.Text, "SELECT 1", null, new DbCommandOptions { Timeout = 40 }).Wait();
            Assert.Equal(new[] { 5, 40 }, timeouts);

            // For SqlClient the options' credentials replace those in the connection string and
            // Timeout is appended as Connect Timeout; the SQLite string comes back untouched.
            var sql = new ConnectionStringProbe("Data Source=db;User ID=app;Password=old", "System.Data.SqlClient").Build(new DbCommandOptions("reader", "secret") { Timeout = 9 });
            Assert.Equal("Data Source=db;User ID=reader;Password=secret;Connect Timeout=9", sql);
            Assert.Equal("Data Source=x.sqlite", new ConnectionStringProbe("Data Source=x.sqlite", "Mono.Data.Sqlite").Build(new DbCommandOptions("reader", "secret")));
        }

        [Fact]
        public void C9_CommandEvents()
        {
            var ds = NewSource();
            var events = new List<string>();
            // Start fires with IsCompleted false; complete fires after with the database name
            // (main for SQLite), IsCompleted true and the parameter count. A failing command
            // raises start then exception, with no complete event.
            ds.OnStartDbCommandEvent += (s, e) => events.Add("start " + e.CommandText + " " + e.IsCompleted);
            ds.OnCompleteDbCommandEvent += (s, e) => events.Add("complete " + e.Database + " " + e.IsCompleted + " " + e.DbParameters.Count);
            ds.OnExceptionDbCommandEvent += (s, e) => events.Add("exception " + (e.Exception is DbException));
            ds.SqlScalar(CommandType.Text, "SELECT @x", new[] { Parameter(ds, "@x", 1) }).Wait();
            Assert.ThrowsAny<DbException>(() => ds.SqlScalar(CommandType.Text, "SELECT * FROM missing", null).GetAwaiter().GetResult());
            Assert.Equal(new[] { "start SELECT @x False", "complete main True 1", "start SELECT * FROM missing False", "exception True" }, events);
        }

        [Fact]
        public void C10_SchemaInformation()
        {
            var ds = NewSource();
            // GetSchema without a collection name lists one row per metadata collection, so its
            // count matches GetMetaDataCollections.
            Assert.Contains(ds.GetMetaDataCollections(), r => "Tables".Equals(r["CollectionName"]));
            Assert.Equal(ds.GetMetaDataCollections().Count(), ds.GetSchema().Count());
            Assert.Equal("SQLite", ds.GetDataSourceInformation().Single()["DataSourceProductName"]);
            Assert.Contains(ds.GetDataTypes(), r => "integer".Equals(r["TypeName"]));
            Assert.Contains(ds.GetReservedWords(), r => "SELECT".Equals(r["ReservedWord"]));
            // Asking for the Restrictions collection throws NotSupportedException with this
            // provider.
            Assert.Throws<NotSupportedException>(() => ds.GetRestrictions());
            Assert.Equal(new object[] { "person" }, ds.GetDbConnectionResult(c => c.GetSchema("Tables")).ToCollection().Select(r => r["TABLE_NAME"]));
        }

        [Fact]
        public void C11_InstalledProviders()
        {
            // Lists the registered provider factories; both the SQLite and SqlClient providers
            // must be registered for this to pass.
            var factories = NewSource().GetFactoryClasses().ToList();
            var sqlite = factories.Single(f => f.InvariantName == "Mono.Data.Sqlite");
            Assert.StartsWith("Mono.Data.Sqlite.SqliteFactory", sqlite.AssemblyQualifiedName);
            Assert.Contains(factories, f => f.InvariantName == "System.Data.SqlClient");
        }

        [Fact]
        public void C12_RowsAsDictionaries()
        {
            var ds = NewSource();
            var fromReader = ds.GetDbConnectionResult(c =>
            {
                var command = c.CreateCommand();
                // Id is selected twice, so ToCollection names the second column Id1; for the first
                // row it holds 1 + 1 = 2 as a long.
                command.CommandText = "SELECT Id, Name, Id + 1 AS Id FROM person ORDER BY Id";
                using (var reader = command.ExecuteReader()) return reader.ToCollection();
            });
            Assert.Equal(new object[] { "Ann", "Bob", "Cid" }, fromReader.Select(r => r["Name"]));
            Assert.Equal(2L, fromReader.First()["Id1"]);
            var dataTable = new DataTable();
            dataTable.Columns.Add("Name", typeof(string));
            dataTable.Rows.Add("Ann");
            Assert.Equal("Ann", dataTable.ToCollection().Single()["Name"]);
            Assert.Empty(((DataTable)null).ToCollection());

            // FillFromData records each column's .NET type in RawColumns along with the row count.
            var table = new SingleTable();
            table.FillFromData(dataTable);
            Assert.Equal(typeof(string), table.RawColumns["Name"]);
            Assert.Equal(1, table.RowCount);
            var filled = ds.GetDbConnectionResult(c =>
            {
                var command = c.CreateCommand();
                command.CommandText = "SELECT Id, Score FROM person WHERE Id > 1 ORDER BY Id";
                var t = new SingleTable();
                // FillAsync reads the command's result; rows 2 and 3 match, and the first of them
                // keeps its NULL Score as DBNull.Value.
                t.FillAsync(ds, command).Wait();
                return t;
            });
            Assert.Equal(2, filled.RowCount);
            Assert.Equal(new[] { "Id", "Score" }, filled.RawColumns.Keys);
            Assert.Equal(DBNull.Value, filled.Rows.First()["Score"]);
        }

        [Fact]
        public void C13_DataSourceClassRules()
        {
            Assert.Equal("Mono.Data.Sqlite", AdoDataSource.GetProviderNameFromAttribute<SqliteDataSource>());
            Assert.Throws<ArgumentNullException>(() => AdoDataSource.GetProviderNameFromAttribute<NoAttributeSource>());
            Assert.Throws<ArgumentNullException>(() => AdoDataSource.GetProviderNameFromAttribute(typeof(EmptyAttributeSource)));
            Assert.False(NewSource().IsDbmsDataSource());

            var file = Path.Combine(Path.GetTempPath(), "obnelio-" + Guid.NewGuid().ToString("N") + ".sqlite");
            // Create builds the subclass despite its private constructor; the calls below pass
            // only SQL and input values.
            var dbms = AdoDataSourceExtensions.Create<SqliteDataSource, DbProviderFactory, DbParameter>("Data Source=" + file);
            Assert.True(dbms.IsDbmsDataSource());
            dbms.SqlNonQuery("CREATE TABLE t (a INTEGER, b TEXT)", null).Wait();
            // Anonymous-object members become parameters by name; the null b is stored as NULL, so
            // the next query finds 5.
            Assert.Equal(1, dbms.SqlNonQuery("INSERT INTO t VALUES (@a, @b)", new { a = 5, b = (string)null }).Result);
            Assert.Equal(5, dbms.SqlScalar<int>("SELECT a FROM t WHERE b IS NULL").Result);
            IDictionary<string, object> row = new ExpandoObject();
            row["a"] = 6;
            row["b"] = "six";
            Assert.Equal(1, dbms.SqlNonQuery("INSERT INTO t VALUES (@a, @b)", row).Result);
            Assert.Equal(new[] { "a" }, dbms.SqlFetchScalar("SELECT b FROM t WHERE a = @a", new Filter { a = 6 }).Result.Parameters.Select(p => p.Name));

            // Text holding whitespace or a newline is Text, while a lone name, even bracketed and
            // padded with spaces, is StoredProcedure.
            Assert.Equal(CommandType.Text, AdoDataSourceExtensions.GetCommandType("SELECT 1"));
            Assert.Equal(CommandType.Text, AdoDataSourceExtensions.GetCommandType("dbo.proc\n@a"));
            Assert.Equal(CommandType.StoredProcedure, AdoDataSourceExtensions.GetCommandType(" [dbo].[proc] "));
        }
    }
}
