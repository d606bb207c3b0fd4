/* Stand-in for Microsoft SQL Server: speaks the TDS that System.Data.SqlClient sends for CSQLHandler's
 * calls on 127.0.0.1 and hands the SQL to SQLite, one file a database in the data folder.
 * Usage: SqlServerStandIn DATAFOLDER LOGIN PASSWORD [PORT] */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

public class CSqlServerStandIn
{
	static String m_strDataFolder;
	static String m_strLogin;
	static String m_strPassword;

	NetworkStream m_objStream;
	SqliteConnection m_objSqliteConnection;
	String m_strLoginDatabase;
	String m_strDatabase;
	String m_strBulkTable;

	public static void Main(String[] arrArgs)
	{
		m_strDataFolder = arrArgs[0];
		m_strLogin = arrArgs[1];
		m_strPassword = arrArgs[2];
		Directory.CreateDirectory(m_strDataFolder);
		TcpListener objListener = new TcpListener(IPAddress.Loopback, arrArgs.Length > 3 ? int.Parse(arrArgs[3]) : 1433);
		objListener.Start();
		Console.WriteLine("SQL Server stand-in listening on " + objListener.LocalEndpoint);
		while (true)
		{
			CSqlServerStandIn objSession = new CSqlServerStandIn();
			objSession.m_objStream = objListener.AcceptTcpClient().GetStream();
			new Thread(objSession.Serve).Start();
		}
	}

	void Serve()
	{
		try
		{
			BinaryReader objReader = new BinaryReader(m_objStream);
			bool bOpen = true;
			while (bOpen)
			{
				int nType = 0, nStatus = 0;
				MemoryStream objMessage = new MemoryStream();
				while ((nStatus & 0x01) == 0)
				{
					byte[] arrHeader = objReader.ReadBytes(8);
					if (arrHeader.Length < 8)
					{
						return;
					}
					nType = arrHeader[0];
					nStatus |= arrHeader[1];
					objMessage.Write(objReader.ReadBytes(((arrHeader[2] << 8) | arrHeader[3]) - 8));
				}
				byte[] arrMessage = objMessage.ToArray();
				MemoryStream objReply = new MemoryStream();
				BinaryWriter objWriter = new BinaryWriter(objReply);
				try
				{
					if (nType == 0x12)
					{
						// PRELOGIN: VERSION and ENCRYPTION = not supported
						objWriter.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 });
					}
					else if (nType == 0x10)
					{
						bOpen = Login(arrMessage, objWriter);
					}
					else if (nType == 0x01)
					{
						Batch(arrMessage, nStatus, objWriter);
					}
					else if (nType == 0x07)
					{
						BulkLoad(arrMessage, objWriter);
					}
				}
				catch (Exception objException)
				{
					objReply.SetLength(0);
					// Every failure is sent as error 50000 with severity 16 and the SQLite message
					// text, unlike SQL Server, which reports its own error numbers and messages.
					Error(objWriter, 50000, 16, objException.Message);
				}
				Send(objReply.ToArray());
			}
		}
		catch (IOException)
		{
		}
		finally
		{
			m_objSqliteConnection?.Dispose();
			m_objStream.Dispose();
		}
	}

	void Send(byte[] arrReply)
	{
		int nOffset = 0;
		byte nPacketId = 1;
		do
		{
			int nLength = Math.Min(arrReply.Length - nOffset, 4088);
			byte nStatus = (byte)(nOffset + nLength == arrReply.Length ? 1 : 0);
			m_objStream.Write(new byte[] { 0x04, nStatus, (byte)((nLength + 8) >> 8), (byte)(nLength + 8), 0, 0, nPacketId++, 0 });
			m_objStream.Write(arrReply, nOffset, nLength);
			nOffset += nLength;
		}
		while (nOffset < arrReply.Length);
	}

	bool Login(byte[] arrLogin, BinaryWriter objWriter)
	{
		String strUserName = LoginString(arrLogin, 40, false);
		String strDatabase = LoginString(arrLogin, 68, false);
		// An integrated login is accepted without checking its SSPI data, unlike SQL Server, which
		// authenticates the Windows user.
		bool bIntegrated = (arrLogin[25] & 0x80) != 0 && BitConverter.ToUInt16(arrLogin, 80) > 0;
		if (!bIntegrated && (strUserName != m_strLogin || LoginString(arrLogin, 44, true) != m_strPassword))
		{
			Error(objWriter, 18456, 14, "Login failed for user '" + strUserName + "'.");
			return (false);
		}
		m_strLoginDatabase = strDatabase == "" ? "master" : strDatabase;
		if (!Use(m_strLoginDatabase))
		{
			Error(objWriter, 4060, 11, "Cannot open database \"" + strDatabase + "\" requested by the login. The login failed.");
			return (false);
		}
		EnvChange(objWriter, m_strDatabase, "master");
		Token(objWriter, 0xAD, objBody =>
		{
			objBody.Write((byte)1);
			objBody.Write(new byte[] { 0x74, 0, 0, 0x04 });
			BVarChar(objBody, "SQL Server stand-in");
			objBody.Write(new byte[] { 15, 0, 0, 0 });
		});
		Done(objWriter, 0, 0);
		return (true);
	}

	static String LoginString(byte[] arrLogin, int nField, bool bPassword)
	{
		int nOffset = BitConverter.ToUInt16(arrLogin, nField);
		byte[] arrText = new byte[BitConverter.ToUInt16(arrLogin, nField + 2) * 2];
		for (int nIndex = 0; nIndex < arrText.Length; nIndex++)
		{
			int nByte = arrLogin[nOffset + nIndex] ^ (bPassword ? 0xA5 : 0);
			arrText[nIndex] = (byte)(bPassword ? (nByte << 4) | (nByte >> 4) : nByte);
		}
		return Encoding.Unicode.GetString(arrText);
	}

	static String DatabaseFile(String strName)
	{
		return Path.Combine(m_strDataFolder, strName.ToLowerInvariant() + ".db");
	}

	bool Use(String strName)
	{
		if (strName.ToLowerInvariant() != "master" && !File.Exists(DatabaseFile(strName)))
		{
			return (false);
		}
		m_objSqliteConnection?.Dispose();
		m_objSqliteConnection = new SqliteConnection("Data Source=" + DatabaseFile(strName));
		m_objSqliteConnection.Open();
		m_strDatabase = strName;
		return (true);
	}

	void Batch(byte[] arrBatch, int nStatus, BinaryWriter objWriter)
	{
		if ((nStatus & 0x08) != 0)
		{
			Use(m_strLoginDatabase);
		}
		int nHeaders = BitConverter.ToInt32(arrBatch, 0);
		String strSql = Encoding.Unicode.GetString(arrBatch, nHeaders, arrBatch.Length - nHeaders);
		String strOldDatabase = m_strDatabase;
		Match objMatch;
		if ((objMatch = Regex.Match(strSql, @"^\s*create\s+database\s+\[?(\w+)", RegexOptions.IgnoreCase)).Success)
		{
			// This only creates an empty file and does not fail when the database already exists,
			// unlike SQL Server, which raises an error.
			File.AppendAllText(DatabaseFile(objMatch.Groups[1].Value), "");
			Done(objWriter, 0, 0);
		}
		else if ((objMatch = Regex.Match(strSql, @"^\s*use\s+\[?(\w+)", RegexOptions.IgnoreCase)).Success)
		{
			if (Use(objMatch.Groups[1].Value))
			{
				EnvChange(objWriter, m_strDatabase, strOldDatabase);
				Done(objWriter, 0, 0);
			}
			else
			{
				Error(objWriter, 911, 16, "Database '" + objMatch.Groups[1].Value + "' does not exist. Make sure that the name is entered correctly.");
			}
		}
		else if ((objMatch = Regex.Match(strSql, @"SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF")).Success)
		{
			// SqlBulkCopy asks for @@trancount, the table's columns and their collations
			Result(objWriter, new String[] { "" }, new byte[] { 0x26 }, new List<object[]> { new object[] { 0L } }, true);
			using SqliteCommand objCommand = new SqliteCommand("select * from " + objMatch.Groups[1].Value, m_objSqliteConnection);
			using SqliteDataReader objReader = objCommand.ExecuteReader();
			String[] arrNames = new String[objReader.FieldCount];
			byte[] arrTypes = new byte[objReader.FieldCount];
			List<object[]> lstCollations = new List<object[]>();
			for (int nColumn = 0; nColumn < arrNames.Length; nColumn++)
			{
				arrNames[nColumn] = objReader.GetName(nColumn);
				arrTypes[nColumn] = TypeOf(objReader.GetDataTypeName(nColumn));
				lstCollations.Add(new object[] { nColumn + 1L, arrNames[nColumn], DBNull.Value, DBNull.Value });
			}
			Result(objWriter, arrNames, arrTypes, new List<object[]>(), true);
			Result(objWriter, new String[] { "colid", "name", "tds_collation", "collation_name" }, new byte[] { 0x26, 0xE7, 0xE7, 0xE7 }, lstCollations, false);
		}
		else if ((objMatch = Regex.Match(strSql, @"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase)).Success)
		{
			m_strBulkTable = objMatch.Groups[1].Value;
			Done(objWriter, 0, 0);
		}
		else
		{
			// Plain SQL runs in SQLite, so SQLite syntax and functions apply where SQL Server
			// would use T-SQL.
			Query(strSql, objWriter);
		}
	}

	void Query(String strSql, BinaryWriter objWriter)
	{
		using SqliteCommand objCommand = new SqliteCommand(strSql, m_objSqliteConnection);
		using SqliteDataReader objReader = objCommand.ExecuteReader();
		do
		{
			if (objReader.FieldCount > 0)
			{
				List<object[]> lstRows = new List<object[]>();
				while (objReader.Read())
				{
					object[] arrRow = new object[objReader.FieldCount];
					objReader.GetValues(arrRow);
					lstRows.Add(arrRow);
				}
				// integers INTN, other numbers FLTN, anything else NVARCHAR
				String[] arrNames = new String[objReader.FieldCount];
				byte[] arrTypes = new byte[arrNames.Length];
				for (int nColumn = 0; nColumn < arrNames.Length; nColumn++)
				{
					arrNames[nColumn] = objReader.GetName(nColumn);
					int nRank = 0;
					foreach (object[] arrRow in lstRows)
					{
						object objValue = arrRow[nColumn];
						nRank = Math.Max(nRank, objValue is DBNull || objValue is long ? 0 : objValue is double ? 1 : 2);
					}
					// Types come from the values returned, not from the declared columns, so an
					// int column or count(*) comes back as an 8-byte integer. SQL Server would
					// return a 4-byte int there.
					arrTypes[nColumn] = new byte[] { 0x26, 0x6D, 0xE7 }[nRank];
				}
				Result(objWriter, arrNames, arrTypes, lstRows, true);
			}
		}
		while (objReader.NextResult());
		Done(objWriter, 0x10, Math.Max(objReader.RecordsAffected, 0));
	}

	void BulkLoad(byte[] arrLoad, BinaryWriter objWriter)
	{
		BinaryReader objReader = new BinaryReader(new MemoryStream(arrLoad));
		objReader.ReadByte();
		byte[] arrTypes = new byte[objReader.ReadUInt16()];
		String strColumns = "", strValues = "";
		for (int nColumn = 0; nColumn < arrTypes.Length; nColumn++)
		{
			objReader.ReadBytes(6);
			arrTypes[nColumn] = objReader.ReadByte();
			objReader.ReadBytes(arrTypes[nColumn] == 0xE7 ? 7 : 1);
			strColumns += (nColumn > 0 ? ", [" : "[") + Encoding.Unicode.GetString(objReader.ReadBytes(objReader.ReadByte() * 2)) + "]";
			strValues += (nColumn > 0 ? ", $p" : "$p") + nColumn;
		}
		using SqliteTransaction objTransaction = m_objSqliteConnection.BeginTransaction();
		using SqliteCommand objCommand = new SqliteCommand("insert into " + m_strBulkTable + " (" + strColumns + ") values (" + strValues + ")", m_objSqliteConnection, objTransaction);
		int nRows = 0;
		while (objReader.ReadByte() == 0xD1)
		{
			objCommand.Parameters.Clear();
			for (int nColumn = 0; nColumn < arrTypes.Length; nColumn++)
			{
				object objValue;
				if (arrTypes[nColumn] == 0xE7)
				{
					int nLength = objReader.ReadUInt16();
					objValue = nLength == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(objReader.ReadBytes(nLength));
				}
				else
				{
					int nLength = objReader.ReadByte();
					objValue = nLength == 0 ? DBNull.Value : arrTypes[nColumn] == 0x26 ? objReader.ReadInt64() : objReader.ReadDouble();
				}
				objCommand.Parameters.AddWithValue("$p" + nColumn, objValue);
			}
			nRows += objCommand.ExecuteNonQuery();
		}
		objTransaction.Commit();
		Done(objWriter, 0x10, nRows);
	}

	static byte TypeOf(String strDeclared)
	{
		strDeclared = strDeclared.ToUpperInvariant();
		return (byte)(strDeclared.Contains("INT") ? 0x26 : Regex.IsMatch(strDeclared, "REAL|FLOA|DOUB") ? 0x6D : 0xE7);
	}

	static void Result(BinaryWriter objWriter, String[] arrNames, byte[] arrTypes, List<object[]> lstRows, bool bMore)
	{
		objWriter.Write((byte)0x81);
		objWriter.Write((ushort)arrNames.Length);
		for (int nColumn = 0; nColumn < arrNames.Length; nColumn++)
		{
			objWriter.Write(0);
			objWriter.Write((ushort)0x01);
			objWriter.Write(arrTypes[nColumn]);
			if (arrTypes[nColumn] == 0xE7)
			{
				objWriter.Write((ushort)8000);
				objWriter.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
			}
			else
			{
				objWriter.Write((byte)8);
			}
			BVarChar(objWriter, arrNames[nColumn]);
		}
		foreach (object[] arrRow in lstRows)
		{
			objWriter.Write((byte)0xD1);
			for (int nColumn = 0; nColumn < arrNames.Length; nColumn++)
			{
				object objValue = arrRow[nColumn];
				if (arrTypes[nColumn] == 0xE7)
				{
					byte[] arrText = Encoding.Unicode.GetBytes(Convert.ToString(objValue, System.Globalization.CultureInfo.InvariantCulture));
					objWriter.Write((ushort)(objValue is DBNull ? 0xFFFF : arrText.Length));
					objWriter.Write(arrText);
				}
				else if (objValue is DBNull)
				{
					objWriter.Write((byte)0);
				}
				else
				{
					objWriter.Write((byte)8);
					if (arrTypes[nColumn] == 0x26)
					{
						objWriter.Write(Convert.ToInt64(objValue));
					}
					else
					{
						objWriter.Write(Convert.ToDouble(objValue));
					}
				}
			}
		}
		Done(objWriter, bMore ? 0x11 : 0x10, lstRows.Count);
	}

	static void Token(BinaryWriter objWriter, byte nToken, Action<BinaryWriter> objBody)
	{
		MemoryStream objStream = new MemoryStream();
		objBody(new BinaryWriter(objStream));
		objWriter.Write(nToken);
		objWriter.Write((ushort)objStream.Length);
		objWriter.Write(objStream.ToArray());
	}

	static void BVarChar(BinaryWriter objWriter, String strText)
	{
		objWriter.Write((byte)strText.Length);
		objWriter.Write(Encoding.Unicode.GetBytes(strText));
	}

	static void EnvChange(BinaryWriter objWriter, String strNew, String strOld)
	{
		Token(objWriter, 0xE3, objBody =>
		{
			objBody.Write((byte)1);
			BVarChar(objBody, strNew);
			BVarChar(objBody, strOld);
		});
	}

	static void Done(BinaryWriter objWriter, int nStatus, long nCount)
	{
		objWriter.Write((byte)0xFD);
		objWriter.Write((ushort)nStatus);
		objWriter.Write((ushort)0);
		objWriter.Write(nCount);
	}

	static void Error(BinaryWriter objWriter, int nNumber, int nClass, String strMessage)
	{
		Token(objWriter, 0xAA, objBody =>
		{
			objBody.Write(nNumber);
			objBody.Write((byte)1);
			objBody.Write((byte)nClass);
			objBody.Write((ushort)strMessage.Length);
			objBody.Write(Encoding.Unicode.GetBytes(strMessage));
			BVarChar(objBody, "");
			BVarChar(objBody, "");
			objBody.Write(0);
		});
		Done(objWriter, 0x02, 0);
	}
}
