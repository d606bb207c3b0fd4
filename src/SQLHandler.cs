using System;
using System.Data.SqlClient;
using System.Data;

/// <summary>
/// The handler stores this as an int. Only 0 means Windows authentication; any other value logs in
/// with user name and password.
/// </summary>
enum AUTHENTICATION_MODE
{
	WINDOWS_MODE = 0,
	SQL_SERVER_MODE = 1
}

/// <summary>
/// Wraps one SqlConnection and one reusable SqlCommand. Public methods return false instead of
/// throwing and keep the message for GetlastError. Most of them clear that message first, so it
/// describes only the latest call.
/// </summary>
class CSQLHandler : IDisposable
{
     SqlConnection m_objSecuritySqlConnection;
     SqlCommand m_objCmd;
     String m_strServerName;
     String m_strDatabaseName;
     String m_strUserName; 
     String m_strPassword;
     int m_nAuthMode;
     int m_nConnTimeOut;
     int m_nQueryTimeout;
     bool m_bForceReconnect;
     String m_strLastError;

	public CSQLHandler()
	{
		m_strServerName = m_strDatabaseName = "";
		m_bForceReconnect = false;
		m_objSecuritySqlConnection = null;
		m_objCmd = null;
	}


	/// <summary>
	/// Runs from Dispose. Errors are stored rather than thrown, so disposing does not throw.
	/// </summary>
	private void Cleanup()
	{
		try
		{
			if (m_objSecuritySqlConnection != null)
			{
				CloseConnection();
			}

			System.GC.Collect();
		}
		catch ( Exception objException )
		{
			m_strLastError = objException.Message;
		}
	}

private void SetlastError(string strError)
{
	m_strLastError = strError;
}


/// <summary>
/// Stores the settings only. Nothing is checked or connected until MakeSQLConnection.
/// </summary>
public void InitializeDBDetails(String strSqlServername, String strUserName, 
String strPassword, int nAuthMode, int nConnTimeOut, int nQueryTimeout)
{
	m_strServerName = strSqlServername;
	m_strUserName = strUserName;
	m_strPassword = strPassword;
	m_nAuthMode = nAuthMode;
	m_nConnTimeOut = nConnTimeOut;
	m_nQueryTimeout = nQueryTimeout;
}
/*********************************************************************************************
Function Name		:	IsDbOpen
Parameters			:	String	
Return value		:	bool
Description			:	Function which checks if given database is open
**********************************************************************************************/
public  bool IsDbOpen(string strDBName)
{
	string strDBInUse;
	try
	{
		// Database is compared case-insensitively, so "Example" matches "example".
		if(m_objSecuritySqlConnection != null)
		{
			strDBInUse = m_objSecuritySqlConnection.Database;
			strDBInUse = strDBInUse.ToLower();
			strDBName = strDBName.ToLower();
			if((m_objSecuritySqlConnection.State == ConnectionState.Open) && (m_objSecuritySqlConnection.Database != "") && (strDBInUse == strDBName))
			{
				return(true);
			}
			else
			{
				return(false);
			}
		}
		else
		{
			return(false);
		}
	}
	catch (SqlException)
	{
		return (false);
	}
}

/*********************************************************************************************
Function Name		:	IsDbOpen
Parameters			:	
Return value		:	bool
Description			:	Function which checks if given database is open
**********************************************************************************************/
public  bool IsDbOpen()
{
	try
	{
		if(m_objSecuritySqlConnection != null)
		{
			if((m_objSecuritySqlConnection.State == ConnectionState.Open) && (m_objSecuritySqlConnection.Database != ""))
			{
				return(true);
			}
			else
			{
				return(false);
			}
		}
		else
		{
			return(false);
		}
	}
	catch (SqlException)
	{
		return (false);
	}

}


	/*********************************************************************************************
	Function Name		:	MakeSQLConnection
	Parameters			:	
	Return value		:	bool
	Description			:	Function which makes database connection
	**********************************************************************************************/
 public bool MakeSQLConnection()
{

	SqlConnectionStringBuilder objSqlConnectionStringBuilder;
	String   strConnectionString;

	String strErr="";
	m_strLastError = strErr;
	try			
	{
		// Any earlier connection is closed first, so repeated calls never leave two connections
		// open.
		if(m_objSecuritySqlConnection != null)
		{
			CloseConnection();
			m_objSecuritySqlConnection = null;
			System.GC.Collect();
		}

		/* Check whether server name is Empty.Server Name should not be Empty*/

		if(m_strServerName == "")
		{

			strErr = "Server name not found.";
			m_strLastError= strErr;
			return(false);
		}

		objSqlConnectionStringBuilder = new SqlConnectionStringBuilder();

		// An empty name leaves the initial catalog to the server default for the login.
		if(m_strDatabaseName!="")
		{
			objSqlConnectionStringBuilder.InitialCatalog = m_strDatabaseName;
		}		

		/* 	Checking whether he used SQL Authentication or Windows Authentication. If 'AuthenticationMode = True'
		 * 	( SQL Authentication ) Make Connection with UserId and Password ( Provided by User).
		 *	If 'AuthenticationMode = False' ( Windows Authentication ) Make Connection without UserId and Password. */
		
		objSqlConnectionStringBuilder.DataSource = m_strServerName;
		
			/*If the user opts for Windows Authentication provide windows authentication parameters name*/

		if(m_nAuthMode == (int)AUTHENTICATION_MODE.WINDOWS_MODE)
		{
			objSqlConnectionStringBuilder.IntegratedSecurity = true;
		}
		else
		{
			objSqlConnectionStringBuilder.UserID = m_strUserName;
			objSqlConnectionStringBuilder.Password = m_strPassword;
		}

		// The connect timeout has a floor of 60 seconds: 30 becomes 60, and 90 stays 90.
		if(m_nConnTimeOut >= 60)
		{
			objSqlConnectionStringBuilder.ConnectTimeout = m_nConnTimeOut;
		}
		else
		{
			objSqlConnectionStringBuilder.ConnectTimeout = 60;
		}
		
		strConnectionString = objSqlConnectionStringBuilder.ConnectionString;
       
		if(objSqlConnectionStringBuilder.IntegratedSecurity)
		{
			/*Need to overwrite as if set to False, ODBC Driver not recognizes word TRUE*/
			strConnectionString = strConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
		}

		// These pool settings are appended as text after the builder output.
		strConnectionString = strConnectionString + "; Min Pool Size = 0; Max Pool Size = 1024; Pooling = true";

		m_objSecuritySqlConnection = new SqlConnection(strConnectionString);
		// Opening the connection
		m_objSecuritySqlConnection.Open();

		// Every Execute method reuses this command. They work only after a successful connect, and
		// on a null command they return false with the exception message.
		m_objCmd = new SqlCommand("", m_objSecuritySqlConnection);
		m_objCmd.CommandTimeout = m_nQueryTimeout;
		return(true);
	}
	catch(SqlException objSqlException)
	{
		m_strLastError = objSqlException.Message;
		return(false);
	}
}

/*********************************************************************************************
Function Name		:	MakeSQLConnection
Parameters			:	bool, String
Return value		:	bool
Description			:	Function which makes database connection
**********************************************************************************************/
public bool MakeSQLConnection(bool bForceConnect, String strDatabaseName)
{
	// The name is kept, so later reconnects by OpenDB use the same initial catalog.
	m_strDatabaseName = strDatabaseName;
	m_bForceReconnect = bForceConnect;
	return(MakeSQLConnection());
}

	
	/*********************************************************************************************
	Function Name		:	OpenDB
	Parameters			:	String
	Return value		:	bool 
	Description			:	Function to Open Database 
	**********************************************************************************************/
public bool OpenDB(String strDBName)
{
	string strErr="";
	m_strLastError = strErr;
	try
	{	

		// Connects on demand, using the server settings and any database name stored earlier.
		if(m_objSecuritySqlConnection == null)
		{
			if(!MakeSQLConnection())
			{
				return(false);
			}
		}

		if(strDBName == "")
		{
			strErr = "Please specify database name.";
			m_strLastError = strErr;
			return(false);
		}
			
       	// changing the Database Name.
		m_objSecuritySqlConnection.ChangeDatabase(strDBName);  
		return(true);
	}
	catch(Exception objException)
	{
		m_strLastError = objException.Message;
		return(false);
	}
	
}

	/*********************************************************************************************
	Function Name		:	CloseConnection
	Parameters			:	
	Return value		:	bool
	Description			:	Function which closes database connection
	**********************************************************************************************/
public bool CloseConnection()	
{
	string strErr="";	
	m_strLastError = strErr;
	try
	{
		if(m_objSecuritySqlConnection != null)
		{
			m_objSecuritySqlConnection.Close();
		}
		
		// m_objCmd still refers to the closed connection, so later Execute calls fail until
		// MakeSQLConnection runs again.
		m_objSecuritySqlConnection = null;		

		System.GC.Collect();
		return(true);
	}
    catch(SqlException ExceptionObject)
	{
		m_strLastError = ExceptionObject.Message;
		return(false);
	}
}

	/*********************************************************************************************
	Function Name		:	ExecuteQuery
	Parameters			:	SQL Query (String)
	Return value		:	bool
	Description			:	Function for Executing SQL Commands or Query
	**********************************************************************************************/
public bool ExecuteQuery( String strQuery, int nQueryTimeout )
{	
	string strErr="";
	m_strLastError = strErr;
	try 
	{
		// A per-call timeout applies only above 60 seconds. With 0 or 30, the default from
		// InitializeDBDetails is used; with 120, this call gets 120.
		if (nQueryTimeout > 60)
        {
			m_objCmd.CommandTimeout = nQueryTimeout;
        }

		m_objCmd.CommandText = strQuery;
	   	m_objCmd.ExecuteNonQuery(); // Executing SQL Query
        // This resets the shared command to the default timeout for the next call.
        m_objCmd.CommandTimeout = m_nQueryTimeout;
	}
	catch(Exception objExceptionDetails)
	{
		m_strLastError = objExceptionDetails.Message;
		return(false);
	}
	return(true);
}

/*********************************************************************************************
Function Name		:	ExecuteAndReteieveSingleValue
Parameters			:	string,  ref System.Object,int
Return value		:	bool
Description			:	Function for Executing SQL Command or Query
**********************************************************************************************/
public bool ExecuteAndReteieveSingleValue(String strQuery, ref object objVal, int nQueryTimeout)
{
	string strErr="";

	m_strLastError = strErr;

	try 
	{
        if (nQueryTimeout > 60)
        {
		    m_objCmd.CommandTimeout = nQueryTimeout;
        }
		
		m_objCmd.CommandText = strQuery;

		// Executing SQL Query and retrieves first row for processing
		objVal = m_objCmd.ExecuteScalar();
		
		// ExecuteScalar gives null when there are no rows; a plain object replaces it, so callers
		// never get null. A NULL first cell arrives as DBNull and is kept.
		if (objVal == null)
		{
			objVal = new System.Object();
		}

        m_objCmd.CommandTimeout = m_nQueryTimeout;

	}
	catch(Exception objExceptionDetails)
	{
		m_strLastError = objExceptionDetails.Message;
		return(false);
	}
	return(true);
}

/*********************************************************************************************
    Function Name		:	ExecuteAndReteieveMultipleValue
    Parameters			:	string, ref SqlDataReader&, int
    Return value		:	bool
    Description			:	Function for Executing SQL Command or Query
**********************************************************************************************/
public bool ExecuteAndReteieveMultipleValue(string strQuery, ref SqlDataReader objSqlDataReader, int nQueryTimeout)
{

	m_strLastError = "";

	try 
	{
        if (nQueryTimeout > 60)
        {
            m_objCmd.CommandTimeout = nQueryTimeout;
        }

		m_objCmd.CommandText = strQuery;
		// Executing SQL Query and retrieves the output in DataReader for processing
		objSqlDataReader = m_objCmd.ExecuteReader();

        m_objCmd.CommandTimeout = m_nQueryTimeout;
	}
	catch(Exception objExceptionDetails)
	{
		m_strLastError = objExceptionDetails.Message;
		return(false);
	}
	return(true);
}

/*********************************************************************************************
Function Name		:	GetlastError
Parameters			:	void
Return value		:	string
Description			:	Function for Getting the last error that occured
**********************************************************************************************/
public string GetlastError()
{
	return m_strLastError ;
}

/*********************************************************************************************
Function Name		:	GetDefaulQueryTimeout
Parameters			:	void
Return value		:	int
Description			:	Function for get the Default Query Timeout Value
**********************************************************************************************/
public int GetDefaulQueryTimeout()
{
	return m_nQueryTimeout;
}

	/*********************************************************************************************
	Function Name		:	SQLBulkDataInsert
	Parameters			:	DataTable, String  
	Return value		:	bool
	Description			:	Function to insert the datatable to specified table name
	**********************************************************************************************/
public bool SQLBulkDataInsert(DataTable dtalldata, String strTableName)
{
	SqlBulkCopy objSqlBulkCopy ;
	try
	{
		objSqlBulkCopy = new SqlBulkCopy(m_objSecuritySqlConnection);

        // Bulk copy gets at least 600 seconds, whatever the query timeout is.
        if (m_nQueryTimeout < 600)
        {
		    objSqlBulkCopy.BulkCopyTimeout = 600;
        }
        else
        {
            objSqlBulkCopy.BulkCopyTimeout = m_nQueryTimeout;
        }
        
        objSqlBulkCopy.DestinationTableName = strTableName;
		objSqlBulkCopy.WriteToServer(dtalldata);

		// The DataTable is emptied both after success and after failure, so the caller's rows are
		// gone either way.
		dtalldata.Clear();
		return(true);
	}
	catch(Exception exceptionObject)
	{
		dtalldata.Clear();
		m_strLastError = exceptionObject.Message;
		return(false); 
	}
}

    protected virtual void Dispose(bool bDisposing)
    {
        if (bDisposing) 
        {
		    Cleanup();
        }
    }

    public void Dispose()
    {    
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
