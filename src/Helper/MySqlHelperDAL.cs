/*
 * Wraps MySQL access in four static methods, each opening a fresh connection from
 * ConfigHelper.Config.ServerConString, which is read at every call. Two methods fill results from
 * a text query or a stored procedure. The other two run a procedure or a text statement and return
 * the affected-row count. None of them throws: errors go to Common.WriteErrorLog, and the caller
 * gets an empty result or 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;


namespace RalleLor.TMS.CRIMS.Service.Helper
{
    public class MySqlHelperDAL
    {
        /// <summary>
        /// The query text runs unchanged, so any values in it must already be formatted by the
        /// caller. Fill opens and closes the connection by itself.
        /// </summary>
        public static DataTable GetDataTableByQuery(string query, int type = 0)
        {
            DataTable dt = new DataTable();
            try
            {
                using (MySqlConnection con = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(query, con))
                    {
                        cmd.CommandType = CommandType.Text;
                        using (MySqlDataAdapter sda = new MySqlDataAdapter(cmd))
                        {
                            // After an error, the returned table is the one created above, empty
                            // unless rows were added before the failure.
                            sda.Fill(dt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RalleLor.TMS.CRIMS.Service.Helper.Common.WriteErrorLog("GetDataTableByQuery", "GetDataTable. Error=" + ex.ToString(), false, "1");
            }
            return dt;
        }

        /// <summary>
        /// Each dictionary entry becomes one parameter, named exactly by its key and carrying a
        /// string value. A null or empty dictionary sends no parameters.
        /// </summary>
        public static DataSet GetDataTableByProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0)
        {
            DataSet ds = new DataSet();
            try
            {
                using (MySqlConnection con = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(ProcedureName, con))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        if (prams != null && prams.Count > 0)
                        {
                            foreach (KeyValuePair<string, string> e in prams)
                            {
                                cmd.Parameters.AddWithValue(e.Key, e.Value);
                            }
                        }

                        using (MySqlDataAdapter sda = new MySqlDataAdapter(cmd))
                        {
                            // A procedure that returns several result sets yields one DataTable
                            // per set in the DataSet.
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
        /// Returns the provider's affected-row count. 0 comes back both when nothing changed and
        /// when the call failed, so callers cannot tell these cases apart.
        /// </summary>
        public static int ExecuteProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0)
        {
            int noOfRecord = 0;
            try
            {
                using (MySqlConnection con = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(ProcedureName, con))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (prams != null && prams.Count > 0)
                        {
                            foreach (KeyValuePair<string, string> e in prams)
                            {
                                cmd.Parameters.AddWithValue(e.Key, e.Value);
                            }
                        }

                        // ExecuteNonQuery needs an open connection, unlike Fill above, which opens
                        // one by itself.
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
        /// Runs Query as plain text, such as an INSERT or UPDATE, with the same row-count and error
        /// rules as ExecuteProcedure.
        /// </summary>
        public static int ExecuteIUQuery(string Query, int type = 0)
        {
            int noOfRecord = 0;
            try
            {
                using (MySqlConnection con = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(Query, con))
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


    }
}
