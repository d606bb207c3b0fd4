using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class CSQLHandlerTests
{
	/// <summary>
	/// This runs once, before the first test touches the class. It retries a TCP connect to port
	/// 1433 every 100 ms, so no test starts before the listener is up. The background thread does
	/// not keep the test process alive.
	/// </summary>
	static CSQLHandlerTests()
	{
		String strDataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		new Thread(() => CSqlServerStandIn.Main(new String[] { strDataFolder, "sa", "Secret#1" })) { IsBackground = true }.Start();
		while (true)
		{
			try
			{
				new TcpClient("127.0.0.1", 1433).Dispose();
				return;
			}
			catch (SocketException)
			{
				Thread.Sleep(100);
			}
		}
	}

	/// <summary>
	/// The result of MakeSQLConnection is not checked here, so callers test IsDbOpen or
	/// GetlastError themselves, as the wrong-password case does.
	/// </summary>
	static CSQLHandler Connect(String strPassword, String strDatabase = "")
	{
		CSQLHandler objHandler = new CSQLHandler();
		objHandler.InitializeDBDetails("localhost", "sa", strPassword, (int)(strPassword == "" ? AUTHENTICATION_MODE.WINDOWS_MODE : AUTHENTICATION_MODE.SQL_SERVER_MODE), 60, 30);
		objHandler.MakeSQLConnection(true, strDatabase);
		return (objHandler);
	}

	// connected to a new database of its own that holds the table T
	static CSQLHandler ConnectToNewDatabase(String strDatabase)
	{
		// The database is created over a master connection, and a second handler then logs in to
		// it directly.
		Assert.True(Connect("Secret#1").ExecuteQuery("create database " + strDatabase, 0));
		CSQLHandler objHandler = Connect("Secret#1", strDatabase);
		Assert.True(objHandler.ExecuteQuery("create table [T] ([Id] int, [Name] nvarchar(50))", 0), objHandler.GetlastError());
		return (objHandler);
	}

	[Fact]
	public void SqlServerAuthenticationConnects()
	{
		Assert.True(Connect("Secret#1").IsDbOpen("master"));
	}

	[Fact]
	public void WindowsAuthenticationConnectsAndQueries()
	{
		object objValue = null;
		CSQLHandler objHandler = Connect("");
		Assert.True(objHandler.ExecuteAndReteieveSingleValue("select 6 * 7", ref objValue, 0), objHandler.GetlastError());
		// 42L rather than 42, because the server sends integer results as 8-byte values.
		Assert.Equal(42L, objValue);
	}

	[Fact]
	public void OpenDBSwitchesDatabase()
	{
		CSQLHandler objHandler = ConnectToNewDatabase("OpenDb");
		Assert.True(objHandler.IsDbOpen("opendb"));
		Assert.True(objHandler.OpenDB("master"), objHandler.GetlastError());
		Assert.True(objHandler.IsDbOpen("master") && objHandler.IsDbOpen());
		// the pooled connection, taken again, starts in the database it logged in to
		Assert.True(objHandler.MakeSQLConnection(true, "OpenDb"));
		Assert.True(objHandler.IsDbOpen("OpenDb") && objHandler.ExecuteQuery("delete from [T]", 0));
	}

	[Fact]
	public void ExecuteQueryThenReadValueAndRows()
	{
		object objCount = null;
		SqlDataReader objReader = null;
		CSQLHandler objHandler = ConnectToNewDatabase("Rows");
		Assert.True(objHandler.ExecuteQuery("insert into [T] values (1, 'Alice'), (2, null)", 0), objHandler.GetlastError());
		Assert.True(objHandler.ExecuteAndReteieveSingleValue("select count(*) from [T]", ref objCount, 0));
		Assert.Equal(2L, objCount);
		Assert.True(objHandler.ExecuteAndReteieveMultipleValue("select [Id], [Name], [Id] / 2.0 from [T] order by [Id]", ref objReader, 0));
		Assert.True(objReader.Read());
		// 1 / 2.0 gives the double 0.5, and a missing name is read back as DBNull.
		Assert.Equal(new object[] { 1L, "Alice", 0.5 }, new object[] { objReader[0], objReader[1], objReader[2] });
		Assert.True(objReader.Read());
		Assert.Equal(DBNull.Value, objReader[1]);
		Assert.False(objReader.Read());
		objReader.Close();
	}

	[Fact]
	public void SQLBulkDataInsertWritesRowsAndEmptiesTable()
	{
		object objRows = null;
		DataTable objTable = new DataTable();
		objTable.Columns.Add("Id", typeof(int));
		objTable.Columns.Add("Name", typeof(string));
		objTable.Rows.Add(1, "Alice");
		objTable.Rows.Add(2, null);
		CSQLHandler objHandler = ConnectToNewDatabase("Bulk");
		Assert.True(objHandler.SQLBulkDataInsert(objTable, "T"), objHandler.GetlastError());
		// A successful bulk insert leaves the DataTable empty; the failing case below expects the
		// same.
		Assert.Empty(objTable.Rows);
		// group_concat, || and ifnull run as SQLite functions. The null Name shows as '-', so the
		// rows give "1Alice,2-".
		Assert.True(objHandler.ExecuteAndReteieveSingleValue("select group_concat([Id] || ifnull([Name], '-')) from [T]", ref objRows, 0));
		Assert.Equal("1Alice,2-", objRows);
	}

	[Fact]
	public void CloseConnectionAndDispose()
	{
		CSQLHandler objHandler = Connect("Secret#1");
		Assert.True(objHandler.CloseConnection());
		Assert.False(objHandler.IsDbOpen() || objHandler.ExecuteQuery("select 1", 0));
		objHandler = Connect("Secret#1");
		objHandler.Dispose();
		Assert.False(objHandler.IsDbOpen());
	}

	[Fact]
	public void ConnectAndOpenDBErrors()
	{
		CSQLHandler objHandler = new CSQLHandler();
		// A handler whose details were never initialized fails with this message.
		Assert.False(objHandler.MakeSQLConnection());
		Assert.Equal("Server name not found.", objHandler.GetlastError());
		objHandler = Connect("wrong", "master");
		Assert.Equal("Login failed for user 'sa'.", objHandler.GetlastError());
		Assert.False(objHandler.IsDbOpen() || objHandler.IsDbOpen("master"));
		objHandler = Connect("Secret#1");
		// The server's replies contain no such text, so the handler refuses the empty name itself.
		Assert.False(objHandler.OpenDB(""));
		Assert.Equal("Please specify database name.", objHandler.GetlastError());
		Assert.False(objHandler.OpenDB("Missing"));
		Assert.Equal("Database 'Missing' does not exist. Make sure that the name is entered correctly.", objHandler.GetlastError());
	}

	[Fact]
	public void FailingSqlIsReported()
	{
		object objValue = null;
		SqlDataReader objReader = null;
		DataTable objTable = new DataTable();
		objTable.Columns.Add("Id", typeof(int));
		objTable.Rows.Add(1);
		CSQLHandler objHandler = Connect("Secret#1");
		Assert.False(objHandler.ExecuteQuery("insert into [Missing] values (1)", 0));
		// These fragments are SQLite's own messages, passed on by the server.
		Assert.Contains("no such table: Missing", objHandler.GetlastError());
		Assert.False(objHandler.ExecuteAndReteieveSingleValue("select nosuch()", ref objValue, 0));
		Assert.Contains("no such function", objHandler.GetlastError());
		Assert.False(objHandler.ExecuteAndReteieveMultipleValue("select from", ref objReader, 0));
		Assert.Contains("syntax error", objHandler.GetlastError());
		Assert.False(objHandler.SQLBulkDataInsert(objTable, "Missing"));
		Assert.Contains("Cannot access destination table 'Missing'", objHandler.GetlastError());
		Assert.Empty(objTable.Rows);
	}
}
