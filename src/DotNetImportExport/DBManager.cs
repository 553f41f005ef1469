using System;
using System.IO;
using System.Reflection;
using System.Data.Common;
using System.Resources;
using Microsoft.Data.Sqlite;

namespace DotNetImportExport
{
    internal class DBManager
    {
        // our connection to the database
        private SqliteConnection m_dbConnection;
        // list of db commands
        private string[] m_queryCommands;

        // The database file
        private const string m_databaseName = @"FlexibleWeb.db";
        private const string m_rootType = "UserRoot";

        public string ReconcilationFolder   { get; set; }
        public string ProductName           { get; set; }

        // this updates the database to the latest version of the database
        public void Update()
        {
            LoadResources();

            // cycle through our database folders and update them
            // This is the root
            string databaseRoot = string.Empty;
            // This the case of the autoarchive/autorestore. In this case files
            // are copied with the same folder structure than the product (not JSBs)
            if (Constants.archiveType == Constants.ArchiveType.Schema1)
            {
                databaseRoot = Path.Combine(ReconcilationFolder, ProductName, "Settings");
            }
            // This is the case of the import/export archives. The original files in the product are 
            // copied to a different folder structure than the product (with JSBs).
            else
            {
                databaseRoot = Path.Combine(ReconcilationFolder, ProductName, m_rootType, "Settings");
            }
            
            DirectoryInfo dir = new DirectoryInfo(databaseRoot);

            if (!dir.Exists)
                return;
            // we want a list of the folders that image data is stored on
            foreach(DirectoryInfo databaseDir in dir.GetDirectories())
            {
                string databasePath = Path.Combine(databaseDir.FullName, m_databaseName);

                if (File.Exists(databasePath))
                {
                    UpdateDB(databasePath);
                }
            }
        }

        private void UpdateDB(string databasePath)
        {
            // wrap this function in a try/finally so we can close the connection without needing try/catch/finally block
            try
            {
                if(!OpenDB(databasePath))
                {
                    FSLogging.Logging.FSLogError(Logger.General, "Unable to open the database " + databasePath);
                    throw new System.Exception("Unable to open the database " + databasePath);
                }

                StartTransaction();
            }
            finally
            {
                CloseDB();
            }

        }

        private bool OpenDB(string databasePath)
        {
            lock (m_thisLock)
            {
                if (m_dbConnection == null)
                {
                    SqliteConnectionStringBuilder connBuilder = new SqliteConnectionStringBuilder();
                    connBuilder.DataSource = databasePath;
                    connBuilder.Mode = SqliteOpenMode.ReadWriteCreate;

                    m_dbConnection = new SqliteConnection(connBuilder.ConnectionString);

                    if (m_dbConnection.State != System.Data.ConnectionState.Open)
                    {
                        m_dbConnection.Open();
                    }

                    if (m_dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private void CloseDB()
        {
            lock (m_thisLock)
            {
                if (m_dbConnection != null)
                {
                    m_dbConnection.Close();
                    m_dbConnection = null;
                    SqliteConnection.ClearAllPools();
                }
            }
        }

        private void StartTransaction()
        {
            using (SqliteTransaction transaction = m_dbConnection.BeginTransaction())
            {
                try
                {
                    // run each one of our commands to update our database
                    foreach (string qc in m_queryCommands)
                    {
                        using (SqliteCommand dbCmd = new SqliteCommand(qc, m_dbConnection, transaction))
                        {
                            dbCmd.ExecuteNonQuery();
                        }
                    }

                    //  commit our updates
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    FSLogging.Logging.FSLogError(Logger.General, "Unable to run transaction. Rolling back commands");
                    transaction.Rollback();
                    throw;
                }
            }
        }

        private void LoadResources()
        {
            try
            {
                System.Resources.ResourceManager rm =
                                 new System.Resources.ResourceManager(
                                 "DotNetImportExport.Resources.QueryCommands",
                                 Assembly.GetExecutingAssembly());

                // lets parse our resource file                
                m_queryCommands = rm.GetString("UpdateSchema").Split(";");
            }
            catch (Exception ex)
            {
                FSLogging.Logging.FSLogError(Logger.General, "Unable to load resources.");
                throw;
            }
        }

        object m_thisLock = new object();
    }
}
