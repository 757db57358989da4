/*
 * Runs xUnit tests of DBAccess against SqlServer.Server, which the fixture starts once for this
 * class on a freshly deleted tests.db. All tests share that file, so each one creates tables and
 * procedures under its own names. xUnit builds a new DBAccessTests for each test, so a changed
 * connection string stays within its test.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using DataAccess;
using Xunit;

namespace DataAccess.Tests
{
	// Starts the SQL Server stand-in on the port that App.config's Connection_String names, with a
	// fresh SQLite file.
	public class ServerFixture
	{
		public ServerFixture()
		{
			// File.Delete does nothing when the file is absent, and the server's SQLite connection
			// creates tests.db again on first use.
			string strFile = Path.Combine(AppContext.BaseDirectory, "tests.db");
			File.Delete(strFile);
			string strServer = new SqlConnectionStringBuilder(new DBAccess().ConnectionString).DataSource;
			SqlServer.Server.Start(int.Parse(strServer.Split(',')[1]), strFile);
		}
	}

	public class DBAccessTests : IClassFixture<ServerFixture>
	{
		DBAccess db = new DBAccess();

		[Fact]
		public void OpenConnectionOpensAndCloseConnectionCloses()
		{
			Assert.Equal("Server=127.0.0.1,14330;Database=tests;User Id=sa;Password=tests;", db.ConnectionString);
			SqlConnection tempCnn = db.OpenConnection();
			Assert.Equal(ConnectionState.Open, tempCnn.State);
			db.CloseConnection(tempCnn);
			Assert.Equal(ConnectionState.Closed, tempCnn.State);
		}

		[Fact]
		public void RunSQLReturnDataTableReturnsRowsAndColumnTypes()
		{
			db.RunActionQuery("CREATE TABLE Items (Id INT, Name TEXT, Price REAL); INSERT INTO Items VALUES (1, 'pen', 1.5), (2, NULL, 2.25)");
			DataTable dt = db.RunSQLReturnDataTable("SELECT Id, Name, Price FROM Items ORDER BY Id");
			Assert.Equal(2, dt.Rows.Count);
			// The types follow the server's inference: Id holds 1 and 2, which fit int, so it is
			// int; Name holds 'pen' and NULL, so nvarchar and string; Price holds 1.5 and 2.25, so
			// float and double.
			Assert.Equal(typeof(int), dt.Columns["Id"].DataType);
			Assert.Equal(typeof(string), dt.Columns["Name"].DataType);
			Assert.Equal(typeof(double), dt.Columns["Price"].DataType);
			Assert.Equal(new object[] { 1, "pen", 1.5 }, dt.Rows[0].ItemArray);
			Assert.Equal(new object[] { 2, DBNull.Value, 2.25 }, dt.Rows[1].ItemArray);
		}

		[Fact]
		public void RunSQLReturnDSNamesEachResultSet()
		{
			DataSet ds = db.RunSQLReturnDS("SELECT 1 AS A; SELECT 'b' AS B");
			Assert.Equal(2, ds.Tables.Count);
			// The asserts expect the DataAdapter default names Table and Table1 for the first and
			// second result sets.
			Assert.Equal(1, ds.Tables["Table"].Rows[0]["A"]);
			Assert.Equal("b", ds.Tables["Table1"].Rows[0]["B"]);
		}

		[Fact]
		public void RunSQLReturnDRReadsRowsAndClosingClosesItsConnection()
		{
			db.RunActionQuery("CREATE TABLE Letters (L TEXT); INSERT INTO Letters VALUES ('a'), ('b')");
			SqlDataReader dr = db.RunSQLReturnDR("SELECT L FROM Letters ORDER BY L");
			// SqlDataReader's Connection property is not public, so it is read by reflection to
			// check its state after Close.
			SqlConnection tempCnn = (SqlConnection)typeof(SqlDataReader).GetProperty("Connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dr);
			Assert.True(dr.Read());
			Assert.Equal("a", dr.GetString(0));
			Assert.True(dr.Read());
			Assert.Equal("b", dr.GetString(0));
			Assert.False(dr.Read());
			dr.Close();
			Assert.Equal(ConnectionState.Closed, tempCnn.State);
		}

		[Fact]
		public void RunActionQueryAndRunSQLChangesAreSeenLater()
		{
			db.RunActionQuery("CREATE TABLE Notes (N TEXT)");
			db.RunActionQuery("INSERT INTO Notes VALUES ('one')");
			db.RunSQL("INSERT INTO Notes VALUES ('two')");
			DataTable dt = db.RunSQLReturnDataTable("SELECT N FROM Notes ORDER BY N");
			Assert.Equal(new object[] { "one" }, dt.Rows[0].ItemArray);
			Assert.Equal(new object[] { "two" }, dt.Rows[1].ItemArray);
		}

		[Fact]
		public void RunSQLReturnRecordCountReturnsTheCount()
		{
			db.RunActionQuery("CREATE TABLE Counted (X INT); INSERT INTO Counted VALUES (1), (2), (3)");
			Assert.Equal(3, db.RunSQLReturnRecordCount("SELECT COUNT(*) FROM Counted"));
		}

		[Fact]
		public void ErrorsReachTheCallerAsSqlException()
		{
			SqlException e = Assert.Throws<SqlException>(() => db.RunSQLReturnDataTable("SELECT * FROM Missing"));
			Assert.Contains("no such table: Missing", e.Message);
			// Nothing listens on port 1, so opening must fail, and Connect Timeout=3 bounds how
			// long that takes.
			db.ConnectionString = "Server=127.0.0.1,1;User Id=sa;Password=tests;Connect Timeout=3";
			Assert.Throws<SqlException>(() => db.OpenConnection());
		}

		[Fact]
		public void RunSPWithParametersChangesRows()
		{
			db.RunActionQuery("CREATE TABLE Stock (Name TEXT)");
			db.RunActionQuery("CREATE PROCEDURE AddStock @Name NVARCHAR(20) AS INSERT INTO Stock VALUES (@Name)");
			// The lower-case name still finds AddStock because the server's procedure table
			// compares names with NOCASE.
			db.RunSP("addstock", new SqlParameter("@Name", "pen"));
			Assert.Equal(1, db.RunSQLReturnRecordCount("SELECT COUNT(*) FROM Stock WHERE Name = 'pen'"));
		}

		[Fact]
		public void RunSPReturnDataTableReturnsTheSelectedRows()
		{
			db.RunActionQuery("CREATE TABLE Fruit (Id INT, Name TEXT); INSERT INTO Fruit VALUES (1, 'apple'), (2, 'pear')");
			db.RunActionQuery("CREATE PROCEDURE FruitById @Id INT AS SELECT Name FROM Fruit WHERE Id = @Id");
			DataTable dt = db.RunSPReturnDataTable("FruitById", new SqlParameter("@Id", 2));
			Assert.Equal("pear", Assert.Single(dt.Rows.Cast<DataRow>())["Name"]);
		}

		[Fact]
		public void RunSPReturnDataSetNamesTheTable()
		{
			db.RunActionQuery("CREATE PROCEDURE Colours AS SELECT 'red' AS Colour");
			DataSet ds = db.RunSPReturnDataSet("Colours", "Palette");
			Assert.Equal("red", ds.Tables["Palette"].Rows[0]["Colour"]);
		}

		[Fact]
		public void RunSPReturnDRReturnsTheRows()
		{
			db.RunActionQuery("CREATE PROCEDURE Numbers AS SELECT 1 AS N UNION ALL SELECT 2");
			using SqlDataReader dr = db.RunSPReturnDR("Numbers");
			Assert.True(dr.Read());
			// Both values fit int, so the server sends the column as int and GetInt32 reads it.
			Assert.Equal(1, dr.GetInt32(0));
			Assert.True(dr.Read());
			Assert.Equal(2, dr.GetInt32(0));
			Assert.False(dr.Read());
		}

		[Fact]
		public void RunSPReturnIntegerReturnsTheScalar()
		{
			db.RunActionQuery("CREATE PROCEDURE Answer AS SELECT 6 * 7");
			Assert.Equal(42, db.RunSPReturnInteger("Answer"));
		}

		[Fact]
		public void RunSPReturnValueReturnsTheOutputParameter()
		{
			db.RunActionQuery("CREATE TABLE Orders (Id INTEGER PRIMARY KEY, Item TEXT); INSERT INTO Orders (Item) VALUES ('first')");
			db.RunActionQuery("CREATE PROCEDURE AddOrder @Item NVARCHAR(20), @Id INT OUTPUT AS INSERT INTO Orders (Item) VALUES (@Item); SET @Id = last_insert_rowid()");
			// Orders already holds one row, so the new row gets rowid 2; SET @Id =
			// last_insert_rowid() puts 2 in @Id, which comes back as an output value.
			Assert.Equal(2, db.RunSPReturnValue("AddOrder", "@Id", new SqlParameter("@Item", "second")));
		}

		[Fact]
		public void UnknownProcedureGivesEmptyDataSetOrSqlException()
		{
			// The test expects an empty DataSet rather than an exception here, while RunSP
			// surfaces the server's 2812 error from its failed procedure lookup.
			Assert.Empty(db.RunSPReturnDataSet("NoSuchProcedure").Tables);
			SqlException e = Assert.Throws<SqlException>(() => db.RunSP("NoSuchProcedure"));
			Assert.Equal(2812, e.Number);
		}

		[Fact]
		public void FailedCallsReleaseTheirConnection()
		{
			// The connection string already ends with a semicolon, so these keys append cleanly;
			// with a pool of one, a connection that a failed call left open would make the next
			// open wait about 2 seconds and then throw.
			db.ConnectionString += "Max Pool Size=1;Connect Timeout=2;";
			db.RunActionQuery("CREATE PROCEDURE NoOutput @Id INT OUTPUT AS SELECT 1");
			// SqlClient closes a CloseConnection reader's connection on a server error itself, not on an
			// error of its own before sending.
			Action[] calls = { () => db.RunSPReturnDR(""), () => db.RunSPReturnDR("NoOutput", new SqlParameter("@Id", SqlDbType.Int) { Value = "x" }),
				() => db.RunSQLReturnDR(""), () => db.RunSPReturnInteger("NoSuchProcedure"), () => db.RunSPReturnValue("NoOutput", "@Id"),
				() => db.RunSP("NoSuchProcedure"), () => db.RunSQL("SELECT * FROM Missing") };
			foreach (Action call in calls)
			{
				Assert.ThrowsAny<Exception>(call);
				// This query can only succeed if the failed call returned the single pooled
				// connection.
				Assert.Equal(1, db.RunSQLReturnRecordCount("SELECT 1"));
			}
		}
		[Fact]
		public void RunSQLReturnDRRunsInTheCallersTransaction()
		{
			db.RunActionQuery("CREATE TABLE Ledger (Entry TEXT)");
			SqlConnection tempCnn = db.OpenConnection();
			SqlTransaction tempSqlT = tempCnn.BeginTransaction();
			new SqlCommand("INSERT INTO Ledger VALUES ('draft')", tempCnn, tempSqlT).ExecuteNonQuery();
			// Reading the uncommitted draft row shows that the reader ran on the caller's
			// connection inside its transaction.
			using (SqlDataReader dr = db.RunSQLReturnDR(ref tempCnn, ref tempSqlT, "SELECT Entry FROM Ledger"))
			{
				Assert.True(dr.Read());
				Assert.Equal("draft", dr.GetString(0));
			}
			tempSqlT.Rollback();
			db.CloseConnection(tempCnn);
			// The rollback discards the server's SQLite transaction, so a new connection counts no
			// rows in Ledger.
			Assert.Equal(0, db.RunSQLReturnRecordCount("SELECT COUNT(*) FROM Ledger"));
		}
	}
}
