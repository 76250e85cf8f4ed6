/*
 * Attaches, detaches, re-attaches or looks up a database on a local SQL Server instance, driven by
 * command-line switches, and reports the outcome in a small XML reply file. Main parses the
 * arguments into shared static fields, validates them, starts the named Windows service, checks
 * the database catalog, and then runs the chosen operation. Each helper opens its own trusted
 * connection to master, built from sDBSource. Every exit path, success or failure, sets sStatus
 * and sReason and then calls WriteStatusMessage, which serializes those same fields.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using System.Text;
using System.ServiceProcess;
using System.Data;


namespace AttachDB
{
	class DBHelper 
	{
		/// <summary>
		/// Becomes "(local)\instance" when the service argument holds a '$'; it must be set before
		/// any helper opens a connection.
		/// </summary>
		private static string sDBSource = "(local)";
		private static string sMSDEsvc;
		private static string sMdfFile;
		private static string sLdfFile;
		private static string sDbName;
		/// <summary>
		/// These four fields are what WriteStatusMessage writes out, so each must hold its final
		/// value before that call.
		/// </summary>
		private static string sOption = "";
		private static string sOptionOK ="";
		private static string sStatus = "";
		private static string sReason="";
		/// <summary>
		/// Directory for the reply file, taken from the last argument; when it names no existing
		/// directory, the reply goes to the working directory instead.
		/// </summary>
		private static string sXmlFilePath="";

		/// <summary>
		/// Expected arguments are option, service name, then the database name for -D and -Q, or
		/// MDF, LDF and name for -A and -DA. The last argument is always also read as the reply
		/// directory, so with -D and exactly three arguments the database name doubles as that
		/// path.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				if(args != null && args.Length > 1)
				{
					sOption = args[0].Trim();
					sMSDEsvc = args[1].Trim();
                    sXmlFilePath = args[args.Length - 1];
					// Options are matched case-insensitively and accept either a '-' or '/'
					// prefix.
					if (!(sOption.ToUpper() == "-A" || sOption.ToUpper() == "/A" 
						|| sOption.ToUpper() == "-D" || sOption.ToUpper() == "/D"
						|| sOption.ToUpper() == "-DA" || sOption.ToUpper() == "/DA"
						|| sOption.ToUpper() == "-Q" || sOption.ToUpper() == "/Q"))
					{
						sOptionOK = "NO";
						sStatus = "FAILURE";
						sReason = "INVALID_OPTION";
						WriteStatusMessage();
						return;
					}
					else
						sOptionOK = "YES";
					if (sOption.ToUpper() == "-A" || sOption.ToUpper() == "/A" || sOption.ToUpper() == "-DA" || sOption.ToUpper() == "/DA")
					{
						// Attach modes need at least five arguments, because index 4 must exist
						// for the database name.
						if(args.Length >= 5)
						{
							sOptionOK = "YES";
							sMdfFile = args[2].Trim();
							sLdfFile = args[3].Trim();
							if (args.Length > 4)
								sDbName = args[4].Trim();
							else
								sDbName = "MileriaDirectorDB";
							// ValidateArguments sets sReason itself, so only the status is filled
							// in here.
							if (!ValidateArguments())
							{
								sStatus = "FAILURE";
								WriteStatusMessage();
								return;
							}
						}
						else
						{
							sOptionOK = "NO";
							sStatus = "FAILURE";
							sReason = "INSUFFICIENT_ARGUMENTS_SUPPLIED";
							WriteStatusMessage();
							return;
						}
					}
					
					else
					{
						if(args.Length >= 3)
							sDbName = args[2].Trim();
						else
						{
							sOptionOK = "NO";
							sStatus = "FAILURE";
							sReason = "INSUFFICIENT_ARGUMENTS_SUPPLIED";
							WriteStatusMessage();
							return;
						}
					}

					// For a named instance the text after the first six characters is used; for
					// example "MSSQL$SALES" yields "(local)\SALES". Any other service name keeps
					// the default instance.
					if (sMSDEsvc.IndexOf("$") >= 0)
						sDBSource = "(local)\\" + sMSDEsvc.Substring(6);  

					// StartService writes its own failure reply when the service is missing, so
					// Main only needs to stop here.
					StartService();
					if (sStatus == "FAILURE")
						return;

					if (sOption.ToUpper() == "-A" || sOption.ToUpper() == "/A" )
					{
						if (DBExists(sDbName))
						{
							sStatus = "FAILURE";
							sReason = "DATABASE_" + sDbName + "_ALREADY_EXISTS";
							WriteStatusMessage();
							return;
						}
						else
						{
							// Attaching an MDF that is already registered to another database is
							// refused before sp_attach_db is called.
							if(!FileInUse(sMdfFile))
							{
								AttachDatabase();
								sStatus = "SUCCESS";
								WriteStatusMessage();

							}
							else
							{
								sStatus = "FAILURE";
                                sReason = "Selected MDF file is already being used by another database.";
								WriteStatusMessage();
								return;
							}				
						}
                    }
					else if (sOption.ToUpper() == "-D" || sOption.ToUpper() == "/D")
					{
						if (!DBExists(sDbName))
						{
							sStatus = "FAILURE";
							sReason = "DATABASE_" + sDbName + "_DOES NOT EXIST";
							WriteStatusMessage();
							return;
						}
						else
						{
							DetachDatabase();
							sStatus = "SUCCESS";
							WriteStatusMessage();
						}					
					}
                    else if (sOption.ToUpper() == "-Q" || sOption.ToUpper() == "/Q")
					{
						if (!DBExists(sDbName))
						{
							sStatus = "FAILURE";
							sReason = "DATABASE_" + sDbName + "_DOES NOT EXIST";
							WriteStatusMessage();
							return;
						}
						else
						{
							// In query mode the MDF path returned by the catalog is reported in
							// the status element in place of SUCCESS.
							sStatus = GetMDFFilePath();
							WriteStatusMessage();
						}					
					}
					else if (sOption.ToUpper() == "-DA" || sOption.ToUpper() == "/DA")
					{
						if (!DBExists(sDbName))
						{
							sStatus = "FAILURE";
							sReason = "DATABASE_" + sDbName + "_DOES NOT EXIST";
							WriteStatusMessage();
							return;
						}
						else
						{
							if(!FileInUse(sMdfFile))
							{
								// Re-attach detaches the existing database by name and then
								// attaches the newly supplied files under that same name; the new
								// MDF is checked first, so nothing is detached when the check
								// fails.
								DetachDatabase();
								AttachDatabase();
								sStatus = "SUCCESS";
								WriteStatusMessage();

							}
							else
							{
								sStatus = "FAILURE";
                                sReason = "Selected MDF file is already being used by another database.";
								WriteStatusMessage();
								return;
							}				
						}
					}
			
				}
				else
				{
					sOptionOK = "NO";
					sStatus = "FAILURE";
					sReason = "INSUFFICIENT_ARGUMENTS_SUPPLIED";
					WriteStatusMessage();
					return;
				}
			}
			catch (Exception e)
			{
				// Exceptions rethrown by the helpers end up here, and this reply replaces any
				// reply a helper already wrote.
				sStatus = "FAILURE";
				sReason = "EXCEPTION_OCCURED : "+ e.Message.ToUpper();	
				WriteStatusMessage();
			}
		}

		/// <summary>
		/// Checks if the Specified file is already being used by another database
		/// </summary>
		/// <param name="sFilePath">Complete file path</param>
		/// <returns>true if file is in use, else false</returns>
		private static bool FileInUse(string sFilePath)
		{
			bool bInUse = false;
			SqlConnection sqlConn = null;
			try
			{
				// The path is compared with the catalog's filename column by exact string
				// equality, so a file reached through a different path spelling is not detected.
				string sQuery = "select * from sysdatabases where filename = @filename";
				string sInConnection ="Initial Catalog=master;" + 
					"Data Source=" + sDBSource + ";" + 
					"Trusted_Connection=true";
								
				sqlConn = new SqlConnection(sInConnection); 
				sqlConn.Open();
				SqlCommand sqlcmd = new SqlCommand(sQuery,sqlConn);
				sqlcmd.Parameters.AddWithValue("@filename", sFilePath);
				SqlDataReader myReader = sqlcmd.ExecuteReader();
				while (myReader.Read())
				{
					// Any returned row means the file is registered, because column 0 is the
					// database name and is present on every row.
					if (myReader[0] != null)
					{
						bInUse = true;
						break;
					}
				}
				myReader.Close();
				
			}
			catch (Exception e)
			{
				
				throw e;				
			}
			finally
			{
				// The connection is closed here on both the normal and the exception path.
				if (sqlConn != null && sqlConn.State == ConnectionState.Open)
				{
					sqlConn.Close();
				}
			}
			return bInUse;
		}
		
		/// <summary>
		/// Attach a database to the local MSDE instance
		/// </summary>
		private static void AttachDatabase()
		{
			SqlConnection sqlConn = null;
			
			try
			{
				//Build a SQL statement to Atatch the database					
				string sQuery = "exec sp_attach_db @dbname, @filename1, @filename2";
				string sInConnection ="Initial Catalog=master;" + 
					"Data Source=" + sDBSource + ";" + 
					"Trusted_Connection=true";

				//Use SQLCommand object to set the connection options and execute the command
				sqlConn = new SqlConnection(sInConnection); 
				sqlConn.Open();
				SqlCommand sqlcmd = new SqlCommand(sQuery,sqlConn);
				sqlcmd.Parameters.AddWithValue("@dbname", sDbName);
				sqlcmd.Parameters.AddWithValue("@filename1", sMdfFile);
				sqlcmd.Parameters.AddWithValue("@filename2", sLdfFile);
				// sp_attach_db returns no result set, so ExecuteScalar is used only to run the
				// statement.
				sqlcmd.ExecuteScalar();
			}
			catch (Exception e)
			{				
				throw e;				
			}
			finally
			{
				if (sqlConn != null && sqlConn.State == ConnectionState.Open)
				{
					sqlConn.Close();
				}
			}
		}

		/// <summary>
		/// Detach a Database from the local MSDE instance
		/// </summary>
		private static void DetachDatabase()
		{
			SqlConnection sqlConn = null;
			
			try
			{
				//Build A SQL statement to Detach the database					
				string sQuery = "exec sp_detach_db @dbname";
				string sInConnection ="Initial Catalog=master;" + 
					"Data Source=" + sDBSource + ";" + 
					"Trusted_Connection=true";
				//Use SQLCommand object to set the connection options and execute the command
				sqlConn = new SqlConnection(sInConnection ); 
				sqlConn.Open();
				SqlCommand sqlcmd = new SqlCommand(sQuery,sqlConn);
				sqlcmd.Parameters.AddWithValue("@dbname", sDbName);
				// sp_detach_db takes only the name, so the data and log files stay on disk and can
				// be attached again.
				sqlcmd.ExecuteScalar();				
			}
			catch (Exception e)
			{				
				throw e;				
			}
			finally
			{
				if (sqlConn != null && sqlConn.State == ConnectionState.Open)
				{
					sqlConn.Close();
				}
			}
		}
			
		/// <summary>
		/// Validates the user supplied arguments
		/// </summary>
		/// <returns>bool</returns>
		private static bool ValidateArguments()
		{
			// Checks run in a fixed order: MDF extension, MDF exists, LDF extension, LDF exists,
			// then a service name starting with "MSSQL". The first failure sets sReason and stops,
			// so only one reason is ever reported.
			if(Path.GetExtension(sMdfFile).ToUpper() != ".MDF")
			{
				sStatus = "FAILURE";
				sReason = "SUPPLY_MDF_FILE_PATH";				
				return false;
			}
			else if(!File.Exists(sMdfFile))
			{
				sStatus = "FAILURE";
				sReason = "MDF_FILE_NOT_FOUND";				
				return false;
			}
			else if(Path.GetExtension(sLdfFile).ToUpper() != ".LDF")
			{
				sStatus = "FAILURE";
				sReason = "SUPPLY_LDF_FILE_PATH";				
				return false;
			}
			else if(!File.Exists(sLdfFile))
			{
				sStatus = "FAILURE";
				sReason = "LDF_FILE_NOT_FOUND";				
				return false;
			}
			else if(!sMSDEsvc.ToUpper().StartsWith("MSSQL"))
			{
				sStatus = "FAILURE";
				sReason = "INVALID_SERVICE_NAME";				
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Starts the specified service
		/// </summary>
		private static void StartService()
		{
			// All installed services are scanned, and the name is compared case-insensitively.
			ServiceController[] arrServiceController =ServiceController.GetServices();
			int iUBound = arrServiceController.Length;
			int i;
			bool bServiceFound = false;
			try
			{
				for(i =0; i <= iUBound -1; i++)
				{					
					if(arrServiceController[i].ServiceName.ToUpper() == sMSDEsvc.ToUpper())
					{
						bServiceFound = true;
						if(arrServiceController[i].Status != ServiceControllerStatus.Running)
						{	
							arrServiceController[i].Start();
							// WaitForStatus with no timeout blocks until the service reports
							// Running.
							arrServiceController[i].WaitForStatus(ServiceControllerStatus.Running);
						}
					}
				}
				if(!bServiceFound)
				{
					sStatus = "FAILURE";
					sReason ="SPECIFIED_SERVICE_NOT_FOUND";
					WriteStatusMessage();
					return;
				}

			}
			catch (Exception e)
			{
				// The reply is written here and the exception is rethrown, so Main's catch writes
				// the reply a second time with its own reason.
				sStatus = "FAILURE";
				sReason = "COULD_NOT_START_THE_SERVICE.\r\n" + e.Message.ToUpper(); 
				WriteStatusMessage();
				throw e;
			}

		}
		/// <summary>
		/// Checks if the Specified Database exists 
		/// </summary>
		/// <param name="DBName">Database name</param>
		/// <returns>bool</returns>
		private static bool DBExists(string DBName)
		{
			SqlConnection sqlConn = null;
			bool bExists = false;
			try
			{
				string sInConnection ="Initial Catalog=master;" + 
					"Data Source=" + sDBSource + ";" + 
					"Trusted_Connection=true";
				sqlConn = new SqlConnection(sInConnection ); 
				sqlConn.Open();
				// sp_databases returns the database name in column 0, and it is compared here
				// without regard to case.
				SqlCommand sqlcmd = new SqlCommand("  exec sp_databases");
				sqlcmd.Connection = sqlConn;
				SqlDataReader myReader = sqlcmd.ExecuteReader();
				while (myReader.Read())
				{
					if (myReader[0].ToString().ToUpper() == DBName.ToUpper())
					{
						bExists = true;
						break;
					}
				}
				myReader.Close();
			}
			catch (Exception e)
			{				
				throw e;				
			}
			finally
			{
				if (sqlConn.State == ConnectionState.Open)
				{
					sqlConn.Close();
				}
			}
			return bExists;
		}
		
		/// <summary>
		/// Writes the status message to the specified directory
		/// </summary>
		private static void WriteStatusMessage()
		{
			string fileName="AttachDbReply.xml";
			// The fallback path is resolved against the process's current working directory.
			string sFilePath = Path.GetFullPath(fileName);
			StringBuilder strBuilder = new StringBuilder();
			strBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
			strBuilder.Append("<attachdbreply>");
			// The values are concatenated straight into the markup, and LoadXml then parses the
			// result before it is saved.
			strBuilder.Append("<optionok>" + sOptionOK + "</optionok>");
			strBuilder.Append("<option>" + sOption + "</option>");
			strBuilder.Append("<status>" + sStatus + "</status>");
			strBuilder.Append("<failurereason>" + sReason + "</failurereason>");
			strBuilder.Append("</attachdbreply>");

			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(strBuilder.ToString());
            // The directory and file name are joined with a backslash, so the reply is always
            // named AttachDbReply.xml, and an existing file with that name is overwritten.
            if (Directory.Exists(sXmlFilePath))
                xmlDoc.Save(sXmlFilePath+ @"\" + fileName);
            else
                xmlDoc.Save(sFilePath);
			strBuilder = null;
		}

		/// <summary>
		/// Returns the MDF path that the catalog records for sDbName, the value reported by query
		/// mode.
		/// </summary>
		private static string GetMDFFilePath()
		{
			SqlConnection sqlConn = null;
			string sResult ="";
			try
			{
				string sInConnection ="Initial Catalog=master;" + 
					"Data Source=" + sDBSource + ";" + 
					"Trusted_Connection=true";
				sqlConn = new SqlConnection(sInConnection ); 
				sqlConn.Open();
				// Unlike DBExists, this lookup matches the name in SQL, where case sensitivity
				// follows the server collation.
				SqlCommand sqlcmd = new SqlCommand("SELECT filename FROM sysdatabases WHERE name=@name");
				sqlcmd.Connection = sqlConn;
				sqlcmd.Parameters.AddWithValue("@name", sDbName);
				
				DataSet dsResult = new DataSet();
				SqlDataAdapter sqlda = new SqlDataAdapter(sqlcmd);
				sqlda.Fill(dsResult);

				// Only the first row is read, and Main calls this only after DBExists has
				// confirmed that the database is present.
				sResult = dsResult.Tables[0].Rows[0][0].ToString();
			}
			catch (Exception e)
			{				
				throw e;				
			}
			finally
			{
				if (sqlConn.State == ConnectionState.Open)
				{
					sqlConn.Close();
				}
			}
			return sResult;

		}
	}
}
