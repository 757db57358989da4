using System;
using System.Data;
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
		}
	}
}
