// Example: CSQLHandler in use. Usage: Example SERVER [LOGIN PASSWORD] (Windows authentication without a login)
using System;
using System.Data;
using System.Data.SqlClient;

class CExample
{
	/// <summary>
	/// Argument 0 is the server; SQL Server authentication with login and password is chosen only
	/// when more than two arguments are given. With exactly two arguments the second one is
	/// ignored, and Windows authentication runs with an empty login and password.
	/// </summary>
	static void Main(String[] arrArgs)
	{
		CSQLHandler objHandler = new CSQLHandler();
		object objCount = null;
		SqlDataReader objReader = null;
		// The column names match the People table created below, into which SQLBulkDataInsert
		// copies these two rows.
		DataTable objTable = new DataTable();
		objTable.Columns.Add("Id", typeof(int));
		objTable.Columns.Add("Name", typeof(string));
		objTable.Rows.Add(3, "Carol");
		objTable.Rows.Add(4, "Dave");

		int nAuthMode = (int)(arrArgs.Length > 2 ? AUTHENTICATION_MODE.SQL_SERVER_MODE : AUTHENTICATION_MODE.WINDOWS_MODE);
		objHandler.InitializeDBDetails(arrArgs[0], arrArgs.Length > 2 ? arrArgs[1] : "", arrArgs.Length > 2 ? arrArgs[2] : "", nAuthMode, 60, 30);
		// Each step prints its own result, and the run goes on after a failure; only the select
		// output depends on the result of its call.
		Report("MakeSQLConnection", objHandler.MakeSQLConnection(), objHandler);
		Report("create database", objHandler.ExecuteQuery("create database Example", 0), objHandler);
		Report("OpenDB", objHandler.OpenDB("Example"), objHandler);
		Report("IsDbOpen(Example)", objHandler.IsDbOpen("Example"), objHandler);
		// Dropping the table first makes every run start empty, so the count comes to 4: two
		// inserted rows plus the two DataTable rows.
		Report("create table", objHandler.ExecuteQuery("drop table if exists [People]; create table [People] ([Id] int, [Name] nvarchar(50))", 0), objHandler);
		Report("insert", objHandler.ExecuteQuery("insert into [People] values (1, 'Alice'), (2, 'Bob')", 0), objHandler);
		Report("SQLBulkDataInsert", objHandler.SQLBulkDataInsert(objTable, "People"), objHandler);
		Report("count", objHandler.ExecuteAndReteieveSingleValue("select count(*) from [People]", ref objCount, 0), objHandler);
		Console.WriteLine("rows: " + objCount);
		// The reader is read only when the call succeeded, and it is closed before the connection
		// is.
		if (Report("select", objHandler.ExecuteAndReteieveMultipleValue("select [Id], [Name] from [People] order by [Id]", ref objReader, 0), objHandler))
		{
			while (objReader.Read())
			{
				Console.WriteLine(objReader["Id"] + " " + objReader["Name"]);
			}
			objReader.Close();
		}
		Report("CloseConnection", objHandler.CloseConnection(), objHandler);
		objHandler.Dispose();
	}

	/// <summary>
	/// Returns the step's result unchanged, so a caller can branch on it after the line has been
	/// printed.
	/// </summary>
	static bool Report(String strStep, bool bResult, CSQLHandler objHandler)
	{
		Console.WriteLine(strStep + ": " + (bResult ? "ok" : "failed: " + objHandler.GetlastError()));
		return (bResult);
	}
}
