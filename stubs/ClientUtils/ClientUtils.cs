// Replaces the MES maker's client library (ClientUtils) and the MES application server behind it:
// where the real one hands the SQL to the server at url, which runs it on the MES Oracle database,
// this one runs it itself on the stand-in SAJET database, MariaDB in its Oracle mode (stubs/sajet.sql).
// The connection string is the environment variable SAJET_DB, else the MariaDB of stubs/start-db.sh.
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using MySqlConnector;

public static class ClientUtils
{
    public static string url;

    static MySqlCommand Command(MySqlConnection conn, string text, object[][] Params)
    {
        MySqlCommand cmd = new MySqlCommand(text, conn);
        foreach (object[] p in Params)
            cmd.Parameters.Add(new MySqlParameter(p[2].ToString(), p[3]) { Direction = (ParameterDirection)p[0] });
        return cmd;
    }

    static MySqlConnection Connection()
    {
        MySqlConnection conn = new MySqlConnection(Environment.GetEnvironmentVariable("SAJET_DB") ?? "Server=127.0.0.1;User ID=root;Database=SAJET");
        conn.Open();
        new MySqlCommand("SET sql_mode=ORACLE", conn).ExecuteNonQuery();
        return conn;
    }

    public static DataSet ExecuteSQL(string sql)
    {
        return ExecuteSQL(sql, new object[0][]);
    }

    public static DataSet ExecuteSQL(string sql, object[][] Params)
    {
        using (MySqlConnection conn = Connection())
        {
            DataSet ds = new DataSet();
            new MySqlDataAdapter(Command(conn, Regex.Replace(sql, @":(\w+)", "@$1"), Params)).Fill(ds);
            foreach (DataTable dt in ds.Tables)
                foreach (DataColumn col in dt.Columns)
                    col.ColumnName = col.ColumnName.ToUpperInvariant();
            return ds;
        }
    }

    public static DataSet ExecuteProc(string proc, object[][] Params)
    {
        using (MySqlConnection conn = Connection())
        {
            MySqlCommand cmd = Command(conn, proc, Params);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.ExecuteNonQuery();
            MySqlParameter[] outs = cmd.Parameters.Cast<MySqlParameter>().Where(p => p.Direction != ParameterDirection.Input).ToArray();
            DataTable dt = new DataTable();
            foreach (MySqlParameter p in outs)
                dt.Columns.Add(p.ParameterName);
            dt.Rows.Add(outs.Select(p => p.Value).ToArray());
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }
    }
}
