/*
 * Holds process-wide settings as static properties, so every caller shares one set. Common and
 * Helper copy LogPath and ServerConString into their own static fields on first use, so these must
 * be set before then.
 */
using Microsoft.Extensions.Configuration;

namespace RalleLor.TMS.CRIMS.Service.Helper
{
    public class ConfigHelper
    {
        public enum DbConnectionType
        {
            None = 0, SqlServer = 1, MySql = 2, Oracle = 3, Postgres = 4, Other = 5
        }
        public class Config
        {
            public static IConfiguration Configuration { get; set; }
            public static string ServerConString { get; set; }
            public static DbConnectionType ServerDbType { get; set; }

            /// <summary>
            /// Used both to join and to split file-system paths in Common's error-log code.
            /// </summary>
            public static string Seperator { get; set; }
            public static string Drive { get; set; }
            public static string LocalIP { get; set; }
            public static string Port { get; set; }

            public static bool IsLinux { get; set; }

            public static string LogPath { get; set; }

            public static bool ActivateDowntimeMonitor { get; set; }
            public static int CheckHardwareDowntime { get; set; }

            public static bool WriteLogOnConsole { get; set; }
        }
    }
}
