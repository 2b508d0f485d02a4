/*
 * Routes every database call to the SQL Server or MySQL helper selected by
 * ConfigHelper.Config.ServerDbType. The query, type and parameter arguments are passed through
 * unchanged. When ServerDbType matches neither case, each method returns the default it created
 * first: an empty DataTable, an empty DataSet, or 0.
 */
using Microsoft.Extensions.Configuration;
using RalleLor.TMS.CRIMS.Service.Helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;

namespace RalleLor.TMS.CRIMS.Service.Logic
{
    public class BL
    {
        /// <summary>
        /// Unlike the three methods below, this one has no try/catch, so an exception thrown by
        /// either helper reaches the caller.
        /// </summary>
        public static DataTable GetDataTableByQuery(string query, int type = 0)
        {
            DataTable dt = new DataTable();

            switch (ConfigHelper.Config.ServerDbType)
            {
                case ConfigHelper.DbConnectionType.SqlServer:
                    dt = SqlHelperDAL.GetDataTableByQuery(query, type);
                    break;

                case ConfigHelper.DbConnectionType.MySql:
                    dt = MySqlHelperDAL.GetDataTableByQuery(query, type);
                    break;
            }

            return dt;
        }

        /// <summary>
        /// Parameters arrive as name/value strings. If the helper throws, the exception is caught
        /// and the empty DataSet created first is returned.
        /// </summary>
        public static DataSet GetDataTableByProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0)
        {
            DataSet ds = new DataSet();

            try
            {
                switch (ConfigHelper.Config.ServerDbType)
                {
                    case ConfigHelper.DbConnectionType.SqlServer:
                        ds = SqlHelperDAL.GetDataTableByProcedure(prams, ProcedureName, type);
                        break;

                    case ConfigHelper.DbConnectionType.MySql:
                        ds = MySqlHelperDAL.GetDataTableByProcedure(prams, ProcedureName, type);
                        break;
                }
            }
            catch (Exception ex)
            {
            }

            return ds;
        }

        /// <summary>
        /// Returns the helper's integer result. It returns 0 both when the helper throws and when
        /// the database type matches no case, so a caller cannot tell a failure from a zero result.
        /// HardwareDowntime.SaveOrUpdate relies on this method.
        /// </summary>
        public static int ExecuteProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0)
        {
            int result = 0;

            try
            {
                switch (ConfigHelper.Config.ServerDbType)
                {
                    case ConfigHelper.DbConnectionType.SqlServer:
                        result = SqlHelperDAL.ExecuteProcedure(prams, ProcedureName, type);
                        break;

                    case ConfigHelper.DbConnectionType.MySql:
                        result = MySqlHelperDAL.ExecuteProcedure(prams, ProcedureName, type);
                        break;
                }
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        /// <summary>
        /// Runs the given statement text through the matching helper. An exception is caught here
        /// and 0 is returned.
        /// </summary>
        public static int ExecuteIUQuery(string Query, int type = 0)
        {
            int result = 0;

            try
            {
                switch (ConfigHelper.Config.ServerDbType)
                {
                    case ConfigHelper.DbConnectionType.SqlServer:
                        result = SqlHelperDAL.ExecuteIUQuery(Query, type);
                        break;

                    case ConfigHelper.DbConnectionType.MySql:
                        result = MySqlHelperDAL.ExecuteIUQuery(Query, type);
                        break;
                }
            }
            catch (Exception ex)
            {
            }

            return result;
        }
    }
}
