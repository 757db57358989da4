/*
 * Rebuilds a People table through DBAccess, adds two names, prints each row and the row count,
 * then defines AddPerson and prints the @Id output it gives for a third name. The SQL, such as
 * last_insert_rowid, is SQLite's dialect.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DataAccess;

namespace Example
{
	public static class Program
	{
		public static void Main()
		{
			DBAccess db = new DBAccess();
			db.RunActionQuery("DROP TABLE IF EXISTS People; CREATE TABLE People (Id INTEGER PRIMARY KEY, Name TEXT)");
			db.RunActionQuery("INSERT INTO People (Name) VALUES ('Ada')");
			db.RunActionQuery("INSERT INTO People (Name) VALUES ('Grace')");
			foreach (DataRow row in db.RunSQLReturnDataTable("SELECT Id, Name FROM People").Rows)
			{
				Console.WriteLine(row["Id"] + " " + row["Name"]);
			}
			Console.WriteLine("Count: " + db.RunSQLReturnRecordCount("SELECT COUNT(*) FROM People"));
			// After Ada and Grace, the new row's rowid, and so @Id, is 3.
			db.RunActionQuery("CREATE PROCEDURE AddPerson @Name NVARCHAR(50), @Id INT OUTPUT AS INSERT INTO People (Name) VALUES (@Name); SET @Id = last_insert_rowid()");
			Console.WriteLine("AddPerson @Id: " + db.RunSPReturnValue("AddPerson", "@Id", new SqlParameter("@Name", "Linus")));
		}
	}
}
