/*
 * Wraps one SQL Server connection per instance, built from the "conn" connection string, and
 * writes alert scripts into the current HTTP response. After Re_dr the connection stays open, so
 * callers read and close the reader, then call Close; Executesql closes the connection itself.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace DrabeTra
{
    //数据库访问，连接串取自 Web.config 的 conn
    public class YX_sql
    {
        private SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["conn"].ConnectionString);

        public SqlDataReader Re_dr(string sql)
        {
            if (conn.State == ConnectionState.Closed)
                conn.Open();
            return new SqlCommand(sql, conn).ExecuteReader();
        }

        public void Close()
        {
            conn.Close();
        }

        public int Executesql(string sql)
        {
            if (conn.State == ConnectionState.Closed)
                conn.Open();
            try
            {
                return new SqlCommand(sql, conn).ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }
        }
    }

    public class DrabeTra_fc
    {
        //以脚本弹框提示用户，然后返回
        public static void Show_Msg(string msg)
        {
            // JavaScriptStringEncode escapes quotes and backslashes so the message stays inside
            // the quoted alert argument.
            HttpContext.Current.Response.Write("<script>alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');</script>");
        }
    }
}
