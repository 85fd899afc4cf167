/*
 * Runs parameterized SQL Server commands. Each method opens a fresh connection from the given
 * string, adds the first Cant_Param name/value pairs from two parallel arrays, runs the command
 * and disposes of the connection on exit.
 */
using System.Data;
using System.Data.SqlClient;

public class cmDB_app
{
    /// <summary>
    /// Row count of the first table from the latest dba_DataSet_Param call.
    /// </summary>
    public int Cant;

    /// <summary>
    /// Returns the first column of the first row, or null when no row comes back.
    /// </summary>
    public object dba_Escalar_Param(string ConnStr, string StrSql, int Cant_Param, string[] Str_Param, object[] Obj_Param)
    {
        object oEscalar;
        using (SqlConnection cnn = new SqlConnection(ConnStr))
        {
            cnn.Open();
            SqlCommand cmd = new SqlCommand(StrSql, cnn);
            // Cant_Param must not exceed either array's length; entries past it are ignored.
            for (int i = 0; i < Cant_Param; i++)
            {
                cmd.Parameters.Add(new SqlParameter(Str_Param[i], Obj_Param[i]));
            }
            oEscalar = cmd.ExecuteScalar();
            cnn.Close();
            return oEscalar;
        }
    }
    public void dba_NonQuery_Param(string ConnStr, string StrSql, int Cant_Param, string[] Str_Param, object[] Obj_Param)
    {
        using (SqlConnection cnn = new SqlConnection(ConnStr))
        {
            cnn.Open();
            SqlCommand cmd = new SqlCommand(StrSql, cnn);
            for (int i = 0; i < Cant_Param; i++)
            {
                cmd.Parameters.Add(new SqlParameter(Str_Param[i], Obj_Param[i]));
            }
            cmd.ExecuteNonQuery();
            cnn.Close();
        }
    }
    public DataSet dba_DataSet_Param(string ConnStr, string StrSql, int Cant_Param, string[] Str_Param, object[] Obj_Param)
    {
        DataSet ds;
        using (SqlConnection cnn = new SqlConnection(ConnStr))
        {
            cnn.Open();
            SqlCommand cmd = new SqlCommand(StrSql, cnn);
            for (int i = 0; i < Cant_Param; i++)
            {
                cmd.Parameters.Add(new SqlParameter(Str_Param[i], Obj_Param[i]));
            }
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            ds = new DataSet();
            da.Fill(ds);
            cnn.Close();
            // The command must return at least one result set, since Tables[0] is read.
            Cant = ds.Tables[0].Rows.Count;
            return ds;
        }
    }
}
