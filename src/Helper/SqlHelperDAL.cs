/*
 * Wraps SQL Server access in four static methods that mirror MySqlHelperDAL. They fill a DataTable
 * from text, fill a DataSet from a procedure, or run a procedure or text statement for an
 * affected-row count. Each one opens its own SqlConnection from
 * ConfigHelper.Config.ServerConString at call time and disposes it before returning. ExecuteSp
 * instead goes through the MySQL provider with that same connection string and with
 * Helper.Parameter typing. On any error the methods log through Common.WriteErrorLog and return an
 * empty result or 0 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Collections.Concurrent;

namespace RalleLor.TMS.CRIMS.Service.Helper
{
    public class SqlHelperDAL
    {
        /// <summary>
        /// The query runs as given, with no parameters, and SqlDataAdapter.Fill opens and closes
        /// the connection by itself.
        /// </summary>
        public static DataTable GetDataTableByQuery(string query, int type = 0)
        {
            DataTable dt = new DataTable();
            try
            {
                // A new connection object is made per call; SqlClient pooling reuses the
                // underlying connections.
                using (SqlConnection con = new SqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, con))
                    {
                        cmd.CommandType = CommandType.Text;
                        using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
                        {
                            sda.Fill(dt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The logged text includes the full exception with its stack trace. The returned
                // table is then empty unless rows arrived before the failure.
                RalleLor.TMS.CRIMS.Service.Helper.Common.WriteErrorLog("GetDataTableByQuery", "GetDataTable. Error=" + ex.ToString(), false, "1");
            }
            return dt;
        }

        /// <summary>
        /// Each entry is added with AddWithValue. Because the values are strings they are sent as
        /// NVarChar, which leaves conversion to the procedure's declared types to SQL Server.
        /// </summary>
        public static DataSet GetDataTableByProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0)
        {
            DataSet ds = new DataSet();
            try
            {
                using (SqlConnection con = new SqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (SqlCommand cmd = new SqlCommand(ProcedureName, con))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        if (prams != null && prams.Count > 0)
                        {
                            foreach (KeyValuePair<string, string> e in prams)
                            {
                                cmd.Parameters.AddWithValue(e.Key, e.Value);
                            }
                        }

                        using (SqlDataAdapter sda = new SqlDataAdapter(cmd))
                        {
                            // Each result set the procedure returns becomes one DataTable, in
                            // order, so ds.Tables[0] is the first.
                            sda.Fill(ds);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RalleLor.TMS.CRIMS.Service.Helper.Common.WriteErrorLog("GetDataTableByProcedure", "GetDataTableByProcedure. Error=" + ex.ToString(), false, "1");
            }
            return ds;
        }




        /// <summary>
        /// Returns the rows affected as reported by ExecuteNonQuery. 0 is also returned after any
        /// error, so a failure looks like a call that changed nothing.
        /// </summary>
        public static int ExecuteProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0)
        {
            int noOfRecord = 0;
            try
            {
                using (SqlConnection con = new SqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (SqlCommand cmd = new SqlCommand(ProcedureName, con))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (prams != null && prams.Count > 0)
                        {
                            foreach (KeyValuePair<string, string> e in prams)
                            {
                                cmd.Parameters.AddWithValue(e.Key, e.Value);
                            }
                        }

                        // ExecuteNonQuery requires an open connection, unlike Fill, so it is
                        // opened here. The using block would close it even if the explicit close
                        // below were skipped.
                        if (con.State == ConnectionState.Closed)
                        {
                            con.Open();
                        }
                        noOfRecord = cmd.ExecuteNonQuery();
                        if (con.State == ConnectionState.Open)
                        {
                            con.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RalleLor.TMS.CRIMS.Service.Helper.Common.WriteErrorLog("ExecuteProcedure", "ExecuteProcedure. Error=" + ex.ToString(), false, "1");
            }
            return noOfRecord;
        }


        /// <summary>
        /// Runs Query as raw text. ExecuteNonQuery returns the rows changed by an INSERT, UPDATE or
        /// DELETE, and -1 for other statements.
        /// </summary>
        public static int ExecuteIUQuery(string Query, int type = 0)
        {
            int noOfRecord = 0;
            try
            {
                using (SqlConnection con = new SqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (SqlCommand cmd = new SqlCommand(Query, con))
                    {
                        cmd.CommandType = CommandType.Text;

                        if (con.State == ConnectionState.Closed)
                        {
                            con.Open();
                        }
                        noOfRecord = cmd.ExecuteNonQuery();
                        if (con.State == ConnectionState.Open)
                        {
                            con.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RalleLor.TMS.CRIMS.Service.Helper.Common.WriteErrorLog("ExecuteIUQuery", "ExecuteIUQuery. Error=" + ex.ToString(), false, "1");
            }
            return noOfRecord;
        }


        #region SP CALLING
        /// <summary>
        /// Follows the same steps as Helper.ExecuteSp but reads Config.ServerConString at each call
        /// rather than a cached copy. It uses MySqlConnection, so that string must suit the MySQL
        /// provider.
        /// </summary>
        public static DataSet ExecuteSp(string spName, List<Helper.Parameter> spParam = null)
        {
            var ds = new DataSet();

            try
            {
                using (MySqlConnection con = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(spName, con))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (spParam != null)
                        {
                            List<MySqlParameter> lstSqlPram = new List<MySqlParameter>();
                            foreach (Helper.Parameter e in spParam)
                            {
                                MySqlDbType t = MySqlDbType.String;
                                // Trimmed keys map case-sensitively to a MySqlDbType. Unknown keys
                                // keep String, and a null DbType throws into the catch below.
                                switch (e.DbType.Trim())
                                {
                                    case "int16":
                                        t = MySqlDbType.Int16;
                                        break;
                                    case "int32":
                                        t = MySqlDbType.Int32;
                                        break;
                                    case "int64":
                                        t = MySqlDbType.Int64;
                                        break;
                                    case "string":
                                        t = MySqlDbType.String;
                                        break;
                                    case "date":
                                        t = MySqlDbType.Date;
                                        break;
                                    case "doube":
                                        t = MySqlDbType.Double;
                                        break;
                                    case "datetime":
                                        t = MySqlDbType.DateTime;
                                        break;
                                    default:
                                        break;
                                }
                                // For example, Param "PlazaID" with DbType "int32" and Value "5"
                                // becomes @PlazaID of type Int32 with the value "5".
                                lstSqlPram.Add(new MySqlParameter() { MySqlDbType = t, ParameterName = "@" + e.Param, Value = e.Value });
                            }
                            cmd.Parameters.AddRange(lstSqlPram.ToArray());
                        }

                        using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
                        {
                            da.Fill(ds);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged under the same ExecuteSp name as Helper's version, so the log alone does
                // not show which class failed.
                RalleLor.TMS.CRIMS.Service.Helper.Common.WriteErrorLog("ExecuteSp", "ExecuteSp. Error=" + ex.ToString(), false, "1");
            }
            return ds;
        }

        #endregion

    }
}
