/*
 * Runs SQL text and stored procedures against SQL Server through ADO.NET, using one connection
 * string read from application settings when the object is built. Most Run methods open their own
 * connection with OpenConnection, run one command, and then close that connection through
 * CloseConnection in a finally block. Methods that return a SqlDataReader open the reader with
 * CommandBehavior.CloseConnection, so closing the reader releases the connection. The overload
 * that takes ref arguments uses the caller's connection and transaction instead. The two DataTable
 * methods are built on the reader methods and copy every row into memory before the reader is
 * closed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace DataAccess
{ 
	public class DBAccess 
    {
		public string DNSPath;
		public string ConnectionString = "";
        
	
		public DBAccess()
		{
            
            // If the Connection_String key is missing, the indexer returns null, and every later
            // OpenConnection call fails when it calls Open.
            ConnectionString = System.Configuration.ConfigurationSettings.AppSettings["Connection_String"];
		}

		private string GetFileContents(string FullPath)
		{
			string strContents="";
			System.IO.StreamReader objReader = null;
			objReader = new System.IO.StreamReader(FullPath);
				strContents = objReader.ReadToEnd();
			objReader.Close();
			return strContents;
		}


		public string GetConnectionString()
		{
			return ConnectionString;
		}
		/// <summary>
		/// Each call creates and opens a new SqlConnection. The caller owns it and must pass it to
		/// CloseConnection, or close a reader built on it.
		/// </summary>
		public SqlConnection OpenConnection()
		{
			SqlConnection tempConnection = null;
			try
			{
				tempConnection = new SqlConnection(ConnectionString);
				tempConnection.Open();
			}
			catch(Exception e)
			{
				throw e; // Forwarding it to calling code
			}
			return tempConnection;
		}

		public void CloseConnection(SqlConnection conn)
		{
			try
			{
				// Open is a flag in ConnectionState, so the state is tested with a mask. A
				// connection that is already closed, or one that is null, is left as it is.
				if (conn!=null && (conn.State & ConnectionState.Open) == ConnectionState.Open)
				{ 
					conn.Close();
					conn.Dispose();
				}
			}
			catch(Exception e)
			{
				throw e; // Forwarding it to calling code
			}
			finally
			{
				conn = null;
			}
		
		}

        /// <summary>
        /// Runs the SQL through RunSQLReturnDR and builds columns from the reader's names and field
        /// types. It then loads each row with acceptChanges true, so the rows come back Unchanged.
        /// For example, a query that returns 2 columns and 3 rows gives a table with 2 typed
        /// columns and 3 rows.
        /// </summary>
        public DataTable RunSQLReturnDataTable(string strSQL)
        {
            DataTable dt = new DataTable();
            SqlDataReader tempDataReader = null;
            try
            {
                tempDataReader = RunSQLReturnDR(strSQL);
                int fieldCount = tempDataReader.FieldCount;
                for (int i = 0; i < fieldCount; i++)
                {
                    dt.Columns.Add(tempDataReader.GetName(i), tempDataReader.GetFieldType(i));
                }
                // BeginLoadData stops notifications, index upkeep and constraint checks until
                // EndLoadData, so many rows load faster.
                dt.BeginLoadData();
                // One buffer is reused for every row. This works because LoadDataRow copies the
                // values into the new row.
                object[] values = new object[fieldCount];
                while (tempDataReader.Read())
                {
                    tempDataReader.GetValues(values);
                    dt.LoadDataRow(values, true);
                }
                dt.EndLoadData();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // The reader was opened with CommandBehavior.CloseConnection, so closing it here
                // also closes the connection that RunSQLReturnDR opened.
                if (tempDataReader != null && !tempDataReader.IsClosed)
                {
                    tempDataReader.Close();
                }
                tempDataReader = null;
            }
            return dt;
        }

        /// <summary>
        /// Does the same as RunSQLReturnDataTable, but the rows come from a stored procedure
        /// through RunSPReturnDR.
        /// </summary>
        public DataTable RunSPReturnDataTable(string strSP, params SqlParameter[] commandParameters)
        {
            DataTable dt = new DataTable();
            SqlDataReader tempDataReader = null;
            try
            {
                tempDataReader = RunSPReturnDR(strSP, commandParameters);
                int fieldCount = tempDataReader.FieldCount;
                for (int i = 0; i < fieldCount; i++)
                {
                    dt.Columns.Add(tempDataReader.GetName(i), tempDataReader.GetFieldType(i));
                }
                dt.BeginLoadData();
                object[] values = new object[fieldCount];
                while (tempDataReader.Read())
                {
                    tempDataReader.GetValues(values);
                    dt.LoadDataRow(values, true);
                }
                dt.EndLoadData();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (tempDataReader != null && !tempDataReader.IsClosed)
                {
                    tempDataReader.Close();
                }
                tempDataReader = null;
            }
            return dt;
        }

        public int RunSPReturnInteger(string strSP, params SqlParameter[] commandParameters)
		{
			
			SqlConnection tempCnn = OpenConnection();
			SqlCommand tempCmd = new SqlCommand(strSP,tempCnn);
			// CommandTimeout is in seconds.
			tempCmd.CommandTimeout = 8000;
			tempCmd.CommandType = System.Data.CommandType.StoredProcedure;
			SqlParameter param=null;
			foreach (SqlParameter commandParameter in commandParameters)
			{	
				// Every supplied parameter is forced to Input, whatever direction the caller set.
				// A SqlParameter can belong to only one parameter collection at a time.
				param = tempCmd.Parameters.Add(commandParameter);
				param.Direction = System.Data.ParameterDirection.Input;
			}
			try
			{
				// ExecuteScalar returns the first column of the first row. If there are no rows it
				// returns null, which Convert.ToInt32 turns into 0. A DBNull value makes the
				// conversion throw.
				return Convert.ToInt32(tempCmd.ExecuteScalar());
			}
			finally
			{
				tempCmd.Dispose();
				CloseConnection(tempCnn);
			}
		}
			
		

		/// <summary>
		/// Runs the procedure with an extra Int output parameter named strOutColumnName and returns
		/// that parameter's value, not the scalar result. The name must match the output parameter
		/// the procedure declares, including any @ prefix it needs.
		/// </summary>
		public int RunSPReturnValue(string strSP,string strOutColumnName, params SqlParameter[] commandParameters)
		{
			SqlConnection tempCnn = OpenConnection();
			SqlCommand tempCmd = new SqlCommand(strSP,tempCnn);
			tempCmd.CommandType = System.Data.CommandType.StoredProcedure;
			tempCmd.CommandTimeout = 8000;
			SqlParameter param=null;
			foreach (SqlParameter commandParameter in commandParameters)
			{	
				param = tempCmd.Parameters.Add(commandParameter);
				param.Direction = System.Data.ParameterDirection.Input;
			}
			param = tempCmd.Parameters.Add(new SqlParameter(strOutColumnName,SqlDbType.Int));
			param.Direction = System.Data.ParameterDirection.Output;
		
			try
			{
				int result = Convert.ToInt32(tempCmd.ExecuteScalar());
				// Output parameter values are set only after the command has finished executing.
				// That is why the value is read after ExecuteScalar.
				return Convert.ToInt32(tempCmd.Parameters[strOutColumnName].Value);
			}
			finally
			{
				tempCmd.Dispose();
				CloseConnection(tempCnn);
			}
		}

		/// <summary>
		/// Runs on the caller's connection and transaction and never closes them. The caller must
		/// close the returned reader before running another command on that connection, unless
		/// multiple active result sets are enabled.
		/// </summary>
		public SqlDataReader RunSQLReturnDR(ref SqlConnection tempCnn, ref SqlTransaction tempSqlT,string strSQL)
		{
			SqlCommand tempCmd = new SqlCommand(strSQL,tempCnn);
			tempCmd.Transaction = tempSqlT;
			tempCmd.CommandTimeout = 8000;
			SqlDataReader dr;		
			try
			{    
				dr = tempCmd.ExecuteReader();
			}
			catch(Exception e)
			{
				throw e; // Forwarding it to calling code
			}
			finally
			{
				tempCmd.Dispose();
			}	
			return dr;
		}

		/// <summary>
		/// The connection opened here is handed to the returned reader. The caller must close the
		/// reader, or the connection stays open.
		/// </summary>
		public SqlDataReader RunSPReturnDR(string strSP,params SqlParameter[] commandParameters)
		{
		 
			SqlConnection tempCnn = OpenConnection();	
			SqlDataReader tempDataReader = null;
			SqlCommand tempCmd = new SqlCommand(strSP,tempCnn);
			tempCmd.CommandType = CommandType.StoredProcedure;
            tempCmd.CommandTimeout = 8000;
			SqlParameter param=null;
			foreach (SqlParameter commandParameter in commandParameters)
			{	
				param = tempCmd.Parameters.Add(commandParameter);
                param.Direction = System.Data.ParameterDirection.Input;
			}
			try
			{    
				tempDataReader = tempCmd.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch(Exception e)
			{
				if (tempDataReader!=null && !tempDataReader.IsClosed)
				{
					tempDataReader.Close();
				}
				tempDataReader = null; 
				// No reader exists yet to own the connection, so it is closed here before the
				// exception is passed on.
				CloseConnection(tempCnn);
				throw e; // Forwarding it to calling code
			}	
			finally
			{
				tempCmd.Dispose();
			}
			return tempDataReader;
		}        

		/// <summary>
		/// Does the same as the parameter overload, for procedures that take no arguments.
		/// </summary>
		public SqlDataReader RunSPReturnDR(string strSP)
		{
		 
			SqlConnection tempCnn = OpenConnection();	
			SqlDataReader tempDataReader = null;
			SqlCommand tempCmd = new SqlCommand(strSP,tempCnn);
			tempCmd.CommandTimeout = 8000;
			tempCmd.CommandType = System.Data.CommandType.StoredProcedure;
			try
			{    
				tempDataReader = tempCmd.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch(Exception e)
			{   
				if (tempDataReader!=null && !tempDataReader.IsClosed)
				{
					tempDataReader.Close();
				}
				tempDataReader = null; 
				CloseConnection(tempCnn);
				throw e; // Forwarding it to calling code
			}	
			finally
			{
				tempCmd.Dispose();
			}
			return tempDataReader;
		}

		/// <summary>
		/// Runs on a new connection, which is closed afterwards whether the command succeeds or
		/// fails.
		/// </summary>
		public void RunActionQuery(string strSQL)
		{
			SqlConnection tempCnn = OpenConnection();
			SqlCommand tempCmd = new SqlCommand(strSQL,tempCnn);
			tempCmd.CommandTimeout = 8000;
			try
			{    
				tempCmd.ExecuteNonQuery();
			}
			catch(Exception e)
			{
				throw e; // Forwarding it to calling code
			}	
			finally
			{
				tempCmd.Dispose();
				CloseConnection(tempCnn);
			}
		}
     
		/// <summary>
		/// No CommandTimeout is set here, so the SqlCommand default applies. The first result set
		/// is stored as Table, and any further result sets become Table1, Table2 and so on.
		/// </summary>
		public DataSet RunSQLReturnDS(string strSQL)
		{
			SqlConnection tempCnn = OpenConnection();
			DataSet tempDataSet = new DataSet();
			SqlDataAdapter tempDataAdapter = new SqlDataAdapter(strSQL,tempCnn);
			try
			{    
				tempDataAdapter.Fill(tempDataSet,"Table");
			}
			catch(Exception e)
			{
				throw e; // Forwarding it to calling code
			}
			finally
			{
				CloseConnection(tempCnn);
				tempDataAdapter.Dispose();
			}
			
			return tempDataSet;
		}

		public DataSet RunSPReturnDataSet(string strSP, params SqlParameter[] commandParameters)
		{	
			// The name Table matches the default table name that RunSQLReturnDS uses.
			return RunSPReturnDataSet(strSP,"Table",commandParameters);
		}

		public DataSet RunSPReturnDataSet(string strSP, string datasetName, params SqlParameter[] commandParameters)
		{
		 
			SqlConnection tempCnn = OpenConnection();
			DataSet tempDataSet = new DataSet();
			SqlDataAdapter tempDataAdapter = new SqlDataAdapter(strSP,tempCnn);
			tempDataAdapter.SelectCommand.CommandType = CommandType.StoredProcedure;
            // This adapter's command is given a longer timeout, in seconds, than the other
            // commands in this class.
            tempDataAdapter.SelectCommand.CommandTimeout = 18000;
			SqlParameter param=null;
			foreach (SqlParameter commandParameter in commandParameters)
			{	
				param = tempDataAdapter.SelectCommand.Parameters.Add(commandParameter);
				param.Direction = System.Data.ParameterDirection.Input;
			}
			try
			{    
				// The empty catch means any error from Fill is not passed on, and the caller gets
				// the DataSet as it stood when the error happened. It may have no tables.
				tempDataAdapter.Fill(tempDataSet,datasetName);
			}
			catch(Exception)
            {
			}
			finally
			{
				CloseConnection(tempCnn);
				tempDataAdapter.Dispose();
			}
			
			return tempDataSet;
		}

		/// <summary>
		/// Runs a stored procedure that takes no arguments and discards any results. Errors pass
		/// straight through to the caller after the connection is closed.
		/// </summary>
		public void RunSP(string strSP)
		{	
			SqlConnection tempCnn = OpenConnection();
			SqlCommand tempCmd = new SqlCommand(strSP,tempCnn);
			tempCmd.CommandType = CommandType.StoredProcedure;
			tempCmd.CommandTimeout = 8000;
			try
			{
				tempCmd.ExecuteNonQuery();
			}
			finally
			{
				tempCmd.Dispose();
				CloseConnection(tempCnn);
			}
		}

		public void RunSP(string strSP, params SqlParameter[] commandParameters)
		{
			
			SqlConnection tempCnn = OpenConnection();
			SqlCommand tempCmd = new SqlCommand(strSP,tempCnn);	
			tempCmd.CommandType = CommandType.StoredProcedure;
            tempCmd.CommandTimeout = 8000;
			SqlParameter param=null;

			foreach (SqlParameter commandParameter in commandParameters)
			{	
				param = tempCmd.Parameters.Add(commandParameter);
				param.Direction = System.Data.ParameterDirection.Input;
			}
			
			try
			{    
				tempCmd.ExecuteNonQuery();
			}
			catch(Exception e)
			{
				throw e; // Forwarding it to calling code
			}	
			finally
			{
				tempCmd.Dispose();
				CloseConnection(tempCnn);
			}
		}

		/// <summary>
		/// Unlike the other reader methods, this one sets no CommandTimeout, so the default
		/// applies. As with RunSPReturnDR, closing the returned reader also closes its connection.
		/// </summary>
		public SqlDataReader RunSQLReturnDR(string strSQL)
		{

			SqlConnection tempCnn = OpenConnection();
			SqlCommand tempCmd = new SqlCommand(strSQL,tempCnn);
			SqlDataReader dr = null;
			try
			{    
				dr = tempCmd.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch(Exception e)
			{   
				if (dr != null && !dr.IsClosed)
				{	
					dr.Close();
				}
				CloseConnection(tempCnn);
				throw e; // Forwarding it to calling code
			}	
			finally
			{
				tempCmd.Dispose();
			}
			return dr;
		}

		/// <summary>
		/// The SQL must return an int in its first column. The direct cast throws if the value is
		/// null, DBNull or another numeric type such as bigint.
		/// </summary>
		public int RunSQLReturnRecordCount(string strSQL)
		{
			SqlConnection tempCnn = OpenConnection();
			SqlCommand tempCmd = new SqlCommand(strSQL,tempCnn);
			tempCmd.CommandTimeout = 8000;
			int rowCount = -1;
			try
			{    
				// Because of the finally block, the -1 starting value is never returned when an
				// exception occurs. The exception is passed on to the caller instead.
				rowCount = (int)tempCmd.ExecuteScalar(); 
			}	
			finally
			{
				tempCmd.Dispose();
				CloseConnection(tempCnn);
			}
			return rowCount;
		}

		/// <summary>
		/// Works the same way as RunActionQuery but has no catch block, so the exception reaches
		/// the caller after the finally block has closed the connection.
		/// </summary>
		public void RunSQL(string strSQL)
		{
			
				
			SqlConnection tempCnn = OpenConnection();
			SqlCommand tempCmd = new SqlCommand(strSQL,tempCnn);
			tempCmd.CommandTimeout = 8000;
			try
			{
				tempCmd.ExecuteNonQuery();
			}
			finally
			{
				tempCmd.Dispose();
				CloseConnection(tempCnn);
			}
		}

	}
}
