/*
 * Writes text logs to disk and creates the folders they need, reading paths and switches from
 * ConfigHelper.Config. WriteErrorLog appends framed entries to a per-hour file inside a per-day
 * folder, which CreateDirectory builds when it is missing. WriteLog appends timestamped lines to a
 * per-hour crims_server or SLA file under LogPath, after IsFolderExist makes sure that folder
 * exists. Every method catches its own exceptions, so a logging failure never reaches the caller.
 * Because logPath is copied from Config when the class is first used, Config must be filled before
 * any call.
 */
using System;

using System.Data.SqlClient;
using System.IO;
using MySql.Data.MySqlClient;
using System.Collections.Concurrent;
using System.Net;

namespace RalleLor.TMS.CRIMS.Service.Helper
{
    public class Common
    {
        #region "Write Error Log file"
        /// <summary>
        /// Static initializers run once, on the first use of Common, so a later change to
        /// Config.LogPath or ServerConString is not seen here.
        /// </summary>
        private static string logPath = ConfigHelper.Config.LogPath;
        private static string connectionString = ConfigHelper.Config.ServerConString;
        /// <summary>
        /// OperationStatus is written as the word Success or Unsuccess, between the operation name
        /// and the message.
        /// </summary>
        public static void WriteErrorLog(string operationName, string message, bool OperationStatus, string messageType)
        {
            try
            {
                // Drive is joined with no separator after it, so it must already end in one. For
                // example, Drive "D:\" with Seperator "\" gives D:\HighwayXpert\Services\HWStatus.
                string drivename = ConfigHelper.Config.Drive + "HighwayXpert" + ConfigHelper.Config.Seperator + "Services" + ConfigHelper.Config.Seperator + "HWStatus";
                string dirName = drivename + ConfigHelper.Config.Seperator + System.DateTime.Now.ToString("dd_MM_yyyy");
                if (!Directory.Exists(dirName))
                {
                    CreateDirectory(dirName);
                }
                // The hour is taken from the 24-hour clock and is not zero-padded, so a 9 AM entry
                // goes to 9.txt and a 2 PM entry goes to 14.txt.
                string filename = dirName + ConfigHelper.Config.Seperator + System.DateTime.Now.Hour + ".txt";
                FileStream fileStrem = null;
                if (!File.Exists(filename))
                {
                    using (fileStrem = File.Create(filename))
                    { }
                    fileStrem.Close();
                }
                // FileShare.ReadWrite lets other handles keep the same file open for reading or
                // writing while this entry is appended.
                using (var Logfile = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    string localhost = Dns.GetHostName();
                    using (StreamWriter writer = new StreamWriter(Logfile))
                    {
                        writer.Write("-----------------------------------------------------------------------------------------------------------------------------");
                        writer.Write(Environment.NewLine);
                        // This timestamp uses a 12-hour clock with a microsecond fraction and
                        // AM/PM, unlike the 24-hour HH:mm:ss:fff format used by WriteLog.
                        writer.Write("---" + System.DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss.ffffff tt") + "-");

                        writer.Write("- | --" + operationName + "-");
                        writer.Write("- | --" + (OperationStatus ? "Success" : "Unsuccess") + "-");
                        writer.Write("- | --" + message + "-");
                        writer.Write(Environment.NewLine);
                        writer.Write("-----------------------------------------------------------------------------------------------------------------------------");
                        writer.Write(Environment.NewLine);
                        writer.Close();

                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unwritable drive, is dropped silently.
                return;
            }
        }
        #endregion
        /// <summary>
        /// Builds the path one segment at a time, skipping segments that already exist. For
        /// example, A\B\C creates A, then A\B, then A\B\C. If one segment fails, that failure is
        /// ignored and the loop moves on to the next.
        /// </summary>
        public static void CreateDirectory(string Path)
        {
            try
            {
                string[] arrPath = Path.Split(ConfigHelper.Config.Seperator);
                if (arrPath.Length > 0)
                {
                    string subPath = "";
                    foreach (string str in arrPath)
                    {
                        try
                        {
                            subPath = subPath.Length > 0 ? subPath + ConfigHelper.Config.Seperator + str : str;
                            if (!Directory.Exists(subPath))
                            {
                                Directory.CreateDirectory(subPath);
                            }
                        }
                        catch
                        {

                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                string msg = ex1.Message;
            }
        }
        #region "WRite Log File"
        public static void WriteLog(string strMessage)
        {
            // Passes 0, so the message is still written, with a " (0)" suffix.
            WriteLog(strMessage, 0);
        }

        public static void WriteLog(string strMessage, int registeredClientCount)
        {
            try
            {
                if (ConfigHelper.Config.WriteLogOnConsole)       // Show log on console.
                {
                    System.Console.WriteLine(DateTime.Now.ToString("HH:mm:ss:fff") + " \t " + strMessage);
                }

                FileStream Logfile = null;

                IsFolderExist(logPath);

                // The file name combines the date and the 24-hour hour, so each hour gets its own
                // file; a write at 14:xx goes to crims_server_<dd_MM_yyyy> 14.txt. The parts are
                // joined with a backslash, not Config.Seperator.
                var filePath = logPath + "\\crims_server_" + DateTime.Now.ToString("dd_MM_yyyy HH") + ".txt";

                // A count of -1 marks an SLA entry: it switches to the SLALog file and, further
                // down, drops the count suffix.
                if (registeredClientCount == -1)
                {
                    //this is SLA Log
                    filePath = logPath + "\\SLALog_" + DateTime.Now.ToString("dd_MM_yyyy HH") + ".txt";
                }

                if (!File.Exists(filePath))
                {
                    using (Logfile = File.Create(filePath)) { }
                    Logfile.Close();
                }
                using (Logfile = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter writer = new StreamWriter(Logfile))
                    {
                        writer.Write(DateTime.Now.ToString("HH:mm:ss:fff") + " \t ");

                        if (registeredClientCount == -1)
                        {
                            writer.Write(strMessage);
                        }
                        else
                        {
                            // For example, the message "Connected" with a count of 3 is written as
                            // "Connected (3)" after the time and a tab.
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
        /// Returns true when the folder already exists or was created, and false only when
        /// CreateDirectory throws.
        /// </summary>
        public static bool IsFolderExist(string Path)
        {
            bool flag = false;
            try
            {
                if (Directory.Exists(Path).Equals(false))
                {
                    Directory.CreateDirectory(Path);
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
