/*
 * Tracks per-lane hardware downtime on a background thread and records each up or down transition
 * through a stored procedure. StartSLA first loads lanes, hardware definitions and settings, then
 * starts MonitoringDowntime. On each pass, MonitoringDowntime matches every lane against
 * objHardwareStatusFromLanes, a public list this class only reads, and splits that lane's
 * slash-separated lane and AVC strings. The TCL entry gates everything else: per-device checks run
 * only while TCL is up. A device goes down once its Upatetime has not been refreshed for
 * UpdateDowntimeEvery minutes. SaveOrUpdate persists each change with the plaza and project ids
 * loaded alongside the hardware.
 */
using RalleLor.TMS.CRIMS.Service.Helper;
using RalleLor.TMS.CRIMS.Service.Logic;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace RalleLor.TMS.CRIMS.Service
{
    public class HardwareDowntime
    {
        static readonly object _object = new object();

        /// <summary>
        /// This is the pause between passes in milliseconds. It is read once, when the class is
        /// first touched, so Program.Main must set CheckHardwareDowntime before calling StartSLA.
        /// </summary>
        static int checkHardwareDowntime = ConfigHelper.Config.CheckHardwareDowntime;

        /// <summary>
        /// These defaults are used by SaveOrUpdate until GetHardware overwrites them from the first
        /// row of the third result table.
        /// </summary>
        static int plazaId = 1;
        static int projectId = 1;

        public static System.Threading.Thread objSLA;
        /// <summary>
        /// Holds the latest status strings per lane. Lookup uses FirstOrDefault, so if several
        /// entries share a LaneId only the first one is ever checked.
        /// </summary>
        public static List<HardwareStatusFromLane> objHardwareStatusFromLanes = new List<HardwareStatusFromLane>();

        /// <summary>
        /// Holds one Hardware per lane, rebuilt by GetHardware and iterated by MonitoringDowntime
        /// on every pass.
        /// </summary>
        private static List<Helper.Hardware> objHardwareList;

        /// <summary>
        /// The number of minutes without a refresh before a device is marked down. It starts at 5
        /// and is replaced by the value from the settings table.
        /// </summary>
        static int UpdateDowntimeEvery=5;

        #region MonitoringSLA

        /// <summary>
        /// The hardware list must be loaded before the thread starts, because the loop iterates it.
        /// If GetHardware fails, it logs and leaves an empty or partial list, and the loop then
        /// checks only what was loaded.
        /// </summary>
        public static void StartSLA()
        {
            try
            {
                GetHardware();

                objSLA = new System.Threading.Thread(MonitoringDowntime);
                objSLA.IsBackground = true;
                objSLA.Start();

                Common.WriteLog("SLA started");
            }
            catch (Exception ex)
            {
                Common.WriteLog("Failed in StartSLA(). Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends the monitor thread if it is alive. Any exception is logged, including the null
        /// reference that occurs when StartSLA never created the thread.
        /// </summary>
        private static void StopSLA()
        {
            try
            {
                if (objSLA.IsAlive)
                {
                    objSLA.Abort();
                    Common.WriteLog("SLA aborted");
                }
            }
            catch (Exception ex)
            {
                Common.WriteLog("Failed in StopSLA(). Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs forever. Each lane is checked inside its own try, so an exception for one lane is
        /// logged and the pass continues with the next lane.
        /// </summary>
        private static void MonitoringDowntime()
        {
            while (true)
            {
                foreach (var item in objHardwareList)
                {
                    try
                    {
                        var laneData = objHardwareStatusFromLanes.Where(x => x.LaneId.Equals(item.LaneId)).FirstOrDefault();

                        if (laneData != null)
                        {
                            var spRes = laneData.DataFromLane.Split('/');
                            // A record with more than 65 fields counts as a full status record;
                            // index 44 is the highest field read from it. Shorter records only
                            // drive the TCL staleness check in the else branch below.
                            if (spRes.Length > 65)
                            {
                                if (item.TCL.IsDown.Equals(false))
                                {
                                    // TCL goes down when the lane's UpdateTime is older than TCL's
                                    // last refresh minus UpdateDowntimeEvery; otherwise the
                                    // refresh moves to now. Example with 5 minutes: Upatetime
                                    // 10:00 and UpdateTime 09:54 gives 09:54 < 09:55, so TCL is
                                    // marked down.
                                    if (laneData.UpdateTime < item.TCL.Upatetime.AddMinutes(-UpdateDowntimeEvery))
                                    {
                                        SaveOrUpdate(item.LaneId, item.TCL.HardwareId, item.TCL.Description, true);
                                        item.TCL.IsDown = true;
                                    }
                                    else
                                    {
                                        item.TCL.Upatetime = DateTime.Now;
                                    }
                                }
                                else if (item.TCL.IsDown.Equals(true) && laneData.UpdateTime > item.TCL.Upatetime)
                                {
                                    // The down branch above leaves Upatetime at the last refresh.
                                    // TCL therefore comes back up as soon as lane data newer than
                                    // that refresh arrives.
                                    SaveOrUpdate(item.LaneId, item.TCL.HardwareId, item.TCL.Description, false);
                                    item.TCL.IsDown = false;
                                    item.TCL.Upatetime = DateTime.Now;
                                }

                                // Each call receives an attached-flag field and a status field
                                // from spRes. While TCL is down, none of these devices are
                                // re-evaluated.
                                if (item.TCL.IsDown.Equals(false))
                                {
                                    // Output Hardware (Like Barrier)
                                    VerifyOutputHardwareDown(item.Printer, item.LaneId, spRes[7], spRes[8], laneData.UpdateTime);
                                    VerifyOutputHardwareDown(item.Barrier, item.LaneId, spRes[13], spRes[14], laneData.UpdateTime);
                                    VerifyOutputHardwareDown(item.Printer, item.LaneId, spRes[17], spRes[18], laneData.UpdateTime);
                                    VerifyOutputHardwareDown(item.RFID, item.LaneId, spRes[24], spRes[25], laneData.UpdateTime);
                                    VerifyOutputHardwareDown(item.AVC, item.LaneId, spRes[26], spRes[27], laneData.UpdateTime);

                                    // Input Hardware (Light Grid) need to verify default state
                                    VerifyInputHardwareDown(item.WIM, item.LaneId, spRes[9], spRes[10], laneData.UpdateTime);
                                    VerifyInputHardwareDown(item.SCR, item.LaneId, spRes[15], spRes[16], laneData.UpdateTime);
                                    VerifyInputHardwareDown(item.IR, item.LaneId, spRes[22], spRes[23], laneData.UpdateTime);
                                    VerifyInputHardwareDown(item.EntryLoop, item.LaneId, spRes[28], spRes[29], laneData.UpdateTime);
                                    VerifyInputHardwareDown(item.IR, item.LaneId, spRes[43], spRes[44], laneData.UpdateTime);

                                    // Read same information from AVC
                                    var avcResult = laneData.DataFromAvc.Split('/');
                                    // Indexes 1 to 8 are read, so at least nine fields are
                                    // required. These sensors are always passed as attached.
                                    if (avcResult.Length > 8)
                                    {
                                        VerifyInputHardwareDown(item.Ax1, item.LaneId, "True", avcResult[1], laneData.UpdateTime);
                                        VerifyInputHardwareDown(item.Ax2, item.LaneId, "True", avcResult[2], laneData.UpdateTime);
                                        VerifyInputHardwareDown(item.H1, item.LaneId, "True", avcResult[3], laneData.UpdateTime);
                                        VerifyInputHardwareDown(item.H2, item.LaneId, "True", avcResult[4], laneData.UpdateTime);
                                        VerifyInputHardwareDown(item.H3, item.LaneId, "True", avcResult[5], laneData.UpdateTime);
                                        VerifyInputHardwareDown(item.H4, item.LaneId, "True", avcResult[6], laneData.UpdateTime);
                                        VerifyInputHardwareDown(item.Dw1, item.LaneId, "True", avcResult[7], laneData.UpdateTime);
                                        VerifyInputHardwareDown(item.Dw2, item.LaneId, "True", avcResult[8], laneData.UpdateTime);
                                    }
                                }
                            }
                            else
                            {
                                if (item.TCL.IsDown.Equals(false))
                                {
                                    // For a short record, staleness is measured against the
                                    // current clock, and Upatetime is stamped when TCL goes down.
                                    if (laneData.UpdateTime < DateTime.Now.AddMinutes(-UpdateDowntimeEvery))
                                    {
                                        SaveOrUpdate(item.LaneId, item.TCL.HardwareId, item.TCL.Description, true);
                                        item.TCL.IsDown = true;
                                        item.TCL.Upatetime = DateTime.Now;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // No data received from this lane
                            if (item.TCL.IsDown.Equals(false))
                            {
                                // Upatetime only advances when lane data arrives. A lane that
                                // never reports therefore goes down about UpdateDowntimeEvery
                                // minutes after GetHardware stamped it, plus up to one sleep
                                // interval.
                                if (item.TCL.Upatetime < DateTime.Now.AddMinutes(-UpdateDowntimeEvery))
                                {
                                    SaveOrUpdate(item.LaneId, item.TCL.HardwareId, item.TCL.Description, true);
                                    item.TCL.IsDown = true;
                                    item.TCL.Upatetime = DateTime.Now;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Common.WriteLog("Failed in MonitoringDowntime() for lane " + item.LaneId + ". Error: " + ex.Message);
                    }
                }
                // The per-lane checks can only notice a change once per interval, so detection
                // lags by up to this many milliseconds.
                System.Threading.Thread.Sleep(checkHardwareDowntime);
            }
        }

        #endregion MonitoringSLA

        #region GetHardware

        /// <summary>
        /// Expects at least three result tables: lanes, hardware definitions and settings. With
        /// fewer tables, the list stays empty and the ids and threshold keep their previous values.
        /// Every lane gets its own Status for each hardware row, so state is never shared between
        /// lanes. A SLAHardwareID outside 1 to 25 builds a Status that is then dropped.
        /// </summary>
        private static void GetHardware()
        {
            objHardwareList = new List<Helper.Hardware>();

            try
            {
                DataSet ds = SqlHelperDAL.ExecuteSp("usp_SLAHardwareDetails_Get", null);

                if (ds != null && ds.Tables.Count > 2)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        Helper.Hardware obj = new Helper.Hardware();

                        obj.LaneId = Convert.ToInt32(dr["TollLaneID"]);
                        obj.LastUpdateTime = DateTime.Now;

                        foreach (DataRow drStatus in ds.Tables[1].Rows)
                        {
                            try
                            {
                                var hardwareId = Convert.ToInt32(drStatus["SLAHardwareID"]);

                                // Each Status starts up and attached, with Upatetime set to now,
                                // so every down timer counts from load time.
                                Status s = new Status()
                                {
                                    HardwareId = hardwareId,
                                    IsDown = false,
                                    IsAttached = true,
                                    Description = drStatus["Description"].ToString(),
                                    IsCritical = (bool)drStatus["IsCritical"],
                                    IOType = drStatus["HType"].ToString(),
                                    DefaultState = (bool)drStatus["DefaultState"],
                                    Upatetime = DateTime.Now
                                };

                                switch (hardwareId)
                                {
                                    case 1: obj.TCL = s; break;
                                    case 2: obj.RFID = s; break;
                                    case 3: obj.AVC = s; break;
                                    case 4: obj.Barrier = s; break;
                                    case 5: obj.Keyboard = s; break;
                                    case 6: obj.Printer = s; break;
                                    case 7: obj.LPR = s; break;
                                    case 8: obj.ICC = s; break;
                                    case 9: obj.OHLS = s; break;
                                    case 10: obj.EntryLoop = s; break;
                                    case 11: obj.IR = s; break;
                                    case 12: obj.H1 = s; break;
                                    case 13: obj.H2 = s; break;
                                    case 14: obj.H3 = s; break;
                                    case 15: obj.H4 = s; break;
                                    case 16: obj.Ax1 = s; break;
                                    case 17: obj.Ax2 = s; break;
                                    case 18: obj.Dw1 = s; break;
                                    case 19: obj.Dw2 = s; break;
                                    case 20: obj.Traffic = s; break;
                                    case 21: obj.UFD = s; break;
                                    case 22: obj.SCR = s; break;
                                    case 23: obj.BCR = s; break;
                                    case 24: obj.Alarm = s; break;
                                    case 25: obj.WIM = s; break;
                                }

                                continue;
                            }
                            catch
                            {
                                // A hardware row that fails to convert stops reading further rows
                                // for this lane. The lane is still added, and any slots not yet
                                // assigned stay null.
                                break;
                            }
                        }

                        objHardwareList.Add(obj);
                    }

                    // Only the first settings row is read. If it or a column is missing, the
                    // exception is caught below; lanes already added stay in the list, and fields
                    // not yet assigned keep their earlier values.
                    plazaId = Convert.ToInt32(ds.Tables[2].Rows[0]["PlazaId"]);
                    projectId = Convert.ToInt32(ds.Tables[2].Rows[0]["ProjectId"]);
                    UpdateDowntimeEvery = Convert.ToInt32(ds.Tables[2].Rows[0]["UpdateDowntimeEvery"]);
                }
            }
            catch (Exception ex)
            {
                Common.WriteLog("Failed in GetHardware(). Error: " + ex.Message);
            }
        }

        #endregion GetHardware

        /// <summary>
        /// Sends isDown as "1" or "0". BL.ExecuteProcedure returns 0 instead of throwing, so the
        /// log line is written whether or not the save succeeded.
        /// </summary>
        private static void SaveOrUpdate(int laneId, int hardwardId, string hardwareName, bool isDown, bool isInput = false)
        {
            Dictionary<string, string> prams = new Dictionary<string, string>()
            {
                { "pProjectId", projectId.ToString() },
                { "pPlazaId", plazaId.ToString() },
                { "pLaneId", laneId.ToString() },
                { "pHardwareId", hardwardId.ToString() },
                { "pIsDown", isDown ? "1" : "0" }
            };
            BL.ExecuteProcedure(prams, "usp_SLAHardwareDowntime_Save");

            Common.WriteLog($"Lane {laneId} -> {hardwareName} ({hardwardId}) is " + (isDown ? "down" : "up"), -1);
        }

        #region VerifyOutputHardwareDown

        /// <summary>
        /// A status parsing to true is a healthy reading and refreshes Upatetime. A status that
        /// cannot be parsed counts as down, and an attached flag that cannot be parsed counts as
        /// attached. Nothing happens while the reading already matches IsDown.
        /// </summary>
        private static void VerifyOutputHardwareDown(Helper.Status obj, int laneId, string isAttached, string currentStatus, DateTime lastReceivedTime)
        {
            if (IsHardwareAttachedToLane(isAttached))
            {
                var hardwareStatus = IsDown(currentStatus);

                if (hardwareStatus.Equals(false))
                    obj.Upatetime = DateTime.Now;

                if (!hardwareStatus.Equals(obj.IsDown))
                {
                    if (obj.IsDown.Equals(false))
                    {
                        // With 5 minutes and a last healthy reading at 10:00, a failing reading at
                        // 10:04 changes nothing, while one at 10:06 marks the device down.
                        if (obj.Upatetime < DateTime.Now.AddMinutes(-UpdateDowntimeEvery))
                        {
                            obj.IsDown = true;

                            SaveOrUpdate(laneId, obj.HardwareId, obj.Description, true);

                            return;
                        }
                    }

                    // This point is reached with IsDown true only on a healthy reading. That
                    // reading has just set Upatetime to now, so the device recovers whenever the
                    // lane's UpdateTime is earlier than now.
                    if (obj.IsDown.Equals(true) && obj.Upatetime > lastReceivedTime)
                    {
                        obj.IsDown = false;

                        SaveOrUpdate(laneId, obj.HardwareId, obj.Description, false);

                        return;
                    }
                }
            }
            else
            {
                // Logs only while IsAttached is still true, so repeated detached readings do not
                // repeat the message.
                if (obj.IsAttached == true)
                {
                    obj.IsAttached = false;
                    Common.WriteLog($"Lane {laneId} -> {obj.Description} is not attached to Lane");
                }
            }
        }

        #endregion VerifyOutputHardwareDown

        #region VerifyInputHardwareDown

        /// <summary>
        /// A reading equal to DefaultState counts as healthy and refreshes Upatetime. A sensor held
        /// away from its default state longer than UpdateDowntimeEvery minutes goes down. Example:
        /// DefaultState true, last match at 09:59, readings "False" afterwards; with 5 minutes, the
        /// first check after 10:04 marks it down.
        /// </summary>
        private static void VerifyInputHardwareDown(Helper.Status obj, int laneId, string isAttached, string currentStatus, DateTime lastReceivedTime)
        {
            if (IsHardwareAttachedToLane(isAttached))
            {
                if (obj.DefaultState.Equals(IsSensorHigh(currentStatus)))
                    obj.Upatetime = DateTime.Now;

                if (obj.IsDown.Equals(false))
                {
                    if (obj.Upatetime < DateTime.Now.AddMinutes(-UpdateDowntimeEvery))
                    {
                        SaveOrUpdate(laneId, obj.HardwareId, obj.Description, true);

                        obj.IsDown = true;

                        return;
                    }
                }

                // Recovery requires a refresh later than the lane's UpdateTime, which in practice
                // means a reading that matches the default state.
                if (obj.IsDown.Equals(true) && obj.Upatetime > lastReceivedTime)
                {
                    SaveOrUpdate(laneId, obj.HardwareId, obj.Description, false);

                    obj.IsDown = false;

                    return;
                }
            }
            else
            {
                if (obj.IsAttached == true)
                {
                    obj.IsAttached = false;
                    Common.WriteLog($"Lane {laneId} -> {obj.Description} is not attached to Lane");
                }
            }
        }

        #endregion VerifyInputHardwareDown

        #region HelperMethods
        /// <summary>
        /// Returns the negation of the parsed text: " true " gives false (up). Null or any text
        /// bool.Parse rejects gives true (down).
        /// </summary>
        private static bool IsDown(string input)
        {
            var isDown = true;

            try
            {
                isDown = !bool.Parse(input.Trim());
            }
            catch
            {
            }

            return isDown;
        }

        /// <summary>
        /// Null or text that cannot be parsed counts as attached, so a missing flag still lets the
        /// device be checked.
        /// </summary>
        private static bool IsHardwareAttachedToLane(string input)
        {
            var isAttached = true;

            try
            {
                isAttached = bool.Parse(input.Trim());
            }
            catch
            {
            }

            return isAttached;
        }

        /// <summary>
        /// Null or text that cannot be parsed counts as high. For a sensor whose DefaultState is
        /// true, that reads as a healthy reading.
        /// </summary>
        private static bool IsSensorHigh(string input)
        {
            var res = true;

            try
            {
                res = bool.Parse(input.Trim());
            }
            catch
            {
            }

            return res;
        }
        #endregion HelperMethods
    }
}
