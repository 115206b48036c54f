/*
 * Opens a SQL Server connection from a connection string and keeps it until CLose; Connnect logs a
 * failed open instead of throwing, so the caller gets no error back from it.
 */
using PlatformNet.Tools;
using System;
using System.Data.SqlClient;

namespace PlatformNet.Conn.Sql
{
    public class SqlHelper
    {

        private string url;

        SqlConnection sqlConnection;

        public SqlHelper()
        {

        }

        public void Connnect(string strConn)
        {
            url = strConn;
            try
            {
                sqlConnection = new SqlConnection(strConn);
                sqlConnection.Open();
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
            }
        }
        public void CLose()
        {
            sqlConnection.Close();
        }
    }
}
