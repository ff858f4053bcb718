using System;
using System.Data;
using System.Data.SqlClient;

namespace SWPKTools
{
    /// <summary>
    /// Runs plain SQL text on the database named by the connection string. Every call opens its
    /// own connection, so a reader from Query can stay open while Execute and Query are called
    /// again; the reader's connection closes with the reader.
    /// </summary>
    public class DBControl
    {
        private string DSN;

        public DBControl(string dsn)
        {
            DSN = dsn;
        }

        public SqlDataReader Query(string SQL)
        {
            SqlConnection conn = new SqlConnection(DSN);
            conn.Open();
            try
            {
                return new SqlCommand(SQL, conn).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Close();
                throw;
            }
        }

        public void Execute(string SQL)
        {
            using (SqlConnection conn = new SqlConnection(DSN))
            {
                conn.Open();
                new SqlCommand(SQL, conn).ExecuteNonQuery();
            }
        }
    }
}
