/*
 * Runs SQL scripts embedded in the assembly against SQL Server to create tables and stored
 * procedures. ExctractResource loads each script from a resource named after its table or
 * procedure. Every operation opens and closes its own connection. Table creation checks OBJECT_ID
 * first, so only missing tables are created. Stored procedures always have the
 * DropStoredProcedures script run ahead of them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace AspAuthentication.Persistence.DatabaseScripts
{
    /// <summary>
    /// This class is used to create all the neccesary tables and whatnot.
    /// The scripts for this reside in the project under the following file structure:
    /// AspAuthentication.Persistence/DatabaseScripts
    /// </summary>
    public static class TableCreator
    {
        public static void CreateTablesIfNotExist(string connectionString, IList<string> tableNames)
        {
            // Where is evaluated lazily, so each table's existence is checked just before its own
            // create, in list order.
            foreach (var tableName in tableNames.Where(tableName => !TableExist(connectionString, tableName)))
            {
                CreateTable(connectionString, tableName);
            }
        }

        public static void CreateTableIfNotExist(string connectionString,string tableName)
        {
            if (!TableExist(connectionString, tableName))
            {
                CreateTable(connectionString, tableName);
            }
        }

        public static bool TableExist(string connectionString, string tableName)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                // Open sits outside the try, so connection failures propagate instead of being
                // turned into false.
                conn.Open();
                try
                {
                    var sql = new SqlCommand("Select OBJECT_ID(@tableName)", conn);
                    // A null name is sent as DBNull, so OBJECT_ID returns NULL and the method
                    // returns false.
                    sql.Parameters.AddWithValue("@tableName", (object)tableName ?? DBNull.Value);
                    var result = sql.ExecuteScalar();
                    // OBJECT_ID returns NULL when no object has that name, and ExecuteScalar
                    // yields that as DBNull. Any query error is also reported as false, which
                    // leads callers to attempt creation.
                    return result != null && result != DBNull.Value;
                }
                catch (Exception)
                {			
                    return false;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// In CreateTableIfNotExist the table name is passed as resourceName, so each table's
        /// script must be embedded under that same name.
        /// </summary>
        public static void CreateTable(string connectionString, string resourceName)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                try
                {
                    // The whole script runs as one command. SQL errors propagate to the caller
                    // once finally has closed the connection.
                    var sql = new SqlCommand(ExctractResource(resourceName),conn);
                    sql.ExecuteNonQuery();
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        public static void CreateStoredProcedure(string connectionString, IList<string> procedures)
        {
            // DropStoredProcedures is executed first, then each listed script runs in list order.
            CreateProcedure(connectionString, "DropStoredProcedures");
            foreach (var item in procedures)
            {
                CreateProcedure(connectionString,item);
            }
        }

        private static void CreateProcedure(string connectionString, string resourceName)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                try
                {
                    var sql = new SqlCommand(ExctractResource(resourceName), conn);
                    sql.ExecuteNonQuery();
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        private static string ExctractResource(string resourceName)
        {
            var sb = new StringBuilder();
            // For resourceName "Profiles" the stream name is
            // AspAuthentication.Persistence.DatabaseScripts.Profiles.txt. If the name matches no
            // embedded resource, GetManifestResourceStream returns null and the StreamReader
            // constructor throws.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("AspAuthentication.Persistence.DatabaseScripts.{0}.txt", resourceName)))
            {
                var sr = new StreamReader(stream);
                sb.Append(sr.ReadToEnd());
            }
            return sb.ToString();
        }

    }
}
