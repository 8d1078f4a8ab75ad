using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Data.Odbc;

public class data
{
    /// <summary>
    /// One connection is shared by every call. It stays open after success and is closed only when
    /// a call fails or CloseConnection is called.
    /// </summary>
    private OdbcConnection conn;

    public data()
    {
        conn = new OdbcConnection(ConfigurationManager.ConnectionStrings["STARTRAK"].ConnectionString);
    }

    private void OpenConnection()
    {
        if (conn.State != ConnectionState.Open)
            conn.Open();
    }

    public bool ExecuteTransaction(ArrayList queries)
    {
        OdbcTransaction trans = null;
        try
        {
            OpenConnection();
            trans = conn.BeginTransaction();
            for (int i = 0; i < queries.Count; i++)
            {
                OdbcCommand cmd = new OdbcCommand((string)queries[i], conn, trans);
                cmd.ExecuteNonQuery();
            }
            trans.Commit();
            return true;
        }
        catch (Exception)
        {
            // A failing rollback is swallowed, so the caller still gets false.
            try
            {
                if (trans != null)
                    trans.Rollback();
            }
            catch (Exception)
            {
            }
            CloseConnection();
            return false;
        }
    }

    public bool ExecuteODBCCommand(ArrayList parameters, string sql)
    {
        try
        {
            OpenConnection();
            OdbcCommand cmd = new OdbcCommand(sql, conn);
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Count; i++)
                    cmd.Parameters.AddWithValue("@p" + i, parameters[i]);
            }
            cmd.ExecuteNonQuery();
            return true;
        }
        catch (Exception)
        {
            CloseConnection();
            throw;
        }
    }

    public void CloseConnection()
    {
        conn.Close();
    }
}
