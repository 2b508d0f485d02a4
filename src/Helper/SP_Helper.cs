/*
 * Runs MySQL stored procedures with typed parameters and writes the same hourly text logs as
 * Common. ExecuteSp turns each Parameter into a MySqlParameter, chooses its MySqlDbType from a
 * short text key, and fills a DataSet. On an error it calls Common.WriteErrorLog and returns an
 * empty DataSet. logPath and connectionString are copied from ConfigHelper.Config when Helper is
 * first used, so Config must be set first, and later changes are not seen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;

namespace RalleLor.TMS.CRIMS.Service.Helper
{
    public class Helper
    {
        #region "StoreProceduresCalling"
        private static string logPath = ConfigHelper.Config.LogPath;
        private static string connectionString = ConfigHelper.Config.ServerConString;

        /// <summary>
        /// Describes one procedure parameter. Param is the name without the leading @, Value is
        /// text, and DbType is one of the lower-case keys matched in ExecuteSp.
        /// </summary>
        public class Parameter
        {
            public string Param { get; set; }
            public string Value { get; set; }
            public string DbType { get; set; }
            public bool IsOutput { get; set; }
        }

        /// <summary>
        /// A null spParam sends no parameters. This method uses the cached connectionString, not
        /// the value in Config at call time.
        /// </summary>
        public static DataSet ExecuteSp(string spName, List<Parameter> spParam = null)
        {
            var ds = new DataSet();

            try
            {
                using (MySqlConnection con = new MySqlConnection(connectionString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(spName, con))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (spParam != null)
                        {
                            List<MySqlParameter> lstSqlPram = new List<MySqlParameter>();
                            foreach (Parameter e in spParam)
                            {
                                // Keys that match no case stay String. Matching is case-sensitive
                                // after Trim, so " int32 " gives Int32 but "Int32" gives String.
                                MySqlDbType t = MySqlDbType.String;
                                // A null DbType makes Trim throw; the outer catch logs it and an
                                // empty DataSet is returned.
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
                                // The name gets an @ prefix, so Param "LaneId" becomes "@LaneId",
                                // and the text Value is passed with type t.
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
                RalleLor.TMS.CRIMS.Service.Helper.Common.WriteErrorLog("ExecuteSp", "ExecuteSp. Error=" + ex.ToString(), false, "1");
            }
            return ds;
        }

        #endregion

        #region "WRite Log File"
        public static void WriteLog(string strMessage)
        {
            WriteLog(strMessage, 0);
        }

        /// <summary>
        /// Matches Common.WriteLog: it writes to the same crims_server and SLALog file names under
        /// LogPath, so entries from both classes mix in one file.
        /// </summary>
        public static void WriteLog(string strMessage, int registeredClientCount)
        {
            try
            {
                if (ConfigHelper.Config.WriteLogOnConsole)       // Show log on console.
                {
                    System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss:fff") + " \t " + strMessage);
                }

                System.IO.FileStream Logfile = null;

                IsFolderExist(logPath);

                // One file per date and 24-hour hour; HH is zero-padded, so a write at 09:xx lands
                // in crims_server_<dd_MM_yyyy> 09.txt.
                var filePath = logPath + "\\crims_server_" + DateTime.Now.ToString("dd_MM_yyyy HH") + ".txt";

                // -1 selects the SLALog file and, further down, omits the count suffix. Any other
                // value is appended as " (n)", including the 0 passed by the one-argument
                // overload.
                if (registeredClientCount == -1)
                {
                    //this is SLA Log
                    filePath = logPath + "\\SLALog_" + DateTime.Now.ToString("dd_MM_yyyy HH") + ".txt";
                }

                if (!System.IO.File.Exists(filePath))
                {
                    using (Logfile = System.IO.File.Create(filePath)) { }
                    Logfile.Close();
                }
                // Append mode writes at the end of the file, and FileShare.ReadWrite lets other
                // handles keep the file open meanwhile.
                using (Logfile = new System.IO.FileStream(filePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                {
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(Logfile))
                    {
                        writer.Write(DateTime.Now.ToString("HH:mm:ss:fff") + " \t ");

                        if (registeredClientCount == -1)
                        {
                            writer.Write(strMessage);
                        }
                        else
                        {
                            writer.Write(strMessage + " (" + registeredClientCount + ")");
                        }

                        writer.Write(Environment.NewLine);

                        writer.Close();
                        Logfile.Close();
                    }
                }
            }
            catch
            {

            }
        }
        #endregion

        /// <summary>
        /// Returns true when the folder exists or was created, and false only if creating it
        /// throws.
        /// </summary>
        public static bool IsFolderExist(string Path)
        {
            bool flag = false;
            try
            {
                if (System.IO.Directory.Exists(Path).Equals(false))
                {
                    System.IO.Directory.CreateDirectory(Path);
                    flag = true;
                }
                else
                {
                    flag = true;
                }
            }
            catch
            {
                flag = false;
            }
            return flag;
        }
    }
}
