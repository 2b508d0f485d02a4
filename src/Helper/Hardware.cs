/*
 * Data shapes for lane hardware state. Hardware groups one Status per device for a lane. Status
 * carries a device's id, down flag, criticality, IO type and update time. HardwareStatusFromLane
 * pairs two raw strings for a lane with a time.
 */
using System;
using Microsoft.AspNetCore.SignalR;

namespace RalleLor.TMS.CRIMS.Service.Helper
{
    public class Hardware
    {
        public int LaneId { get; set; }
        /// <summary>
        /// Nullable, so a lane that has had no update yet can hold null here.
        /// </summary>
        public DateTime? LastUpdateTime { get; set; }
        /// <summary>
        /// Each device Status is a reference that stays null until it is assigned, so readers must
        /// check for null before using it.
        /// </summary>
        public Status TCL { get; set; }
        public Status RFID { get; set; }
        public Status AVC { get; set; }
        public Status Barrier { get; set; }
        public Status Keyboard { get; set; }
        public Status Printer { get; set; }
        public Status LPR { get; set; }
        public Status ICC { get; set; }
        public Status OHLS { get; set; }
        public Status EntryLoop { get; set; }
        public Status IR { get; set; }
        public Status H1 { get; set; }

        public Status H2 { get; set; }

        public Status H3 { get; set; }
        public Status H4 { get; set; }
        public Status Ax1 { get; set; }
        public Status Ax2 { get; set; }

        public Status Dw1 { get; set; }
        public Status Dw2 { get; set; }                       
        public Status Traffic  { get; set; }
        public Status UFD { get; set; }
        public Status SCR { get; set; }
        public Status BCR { get; set; }
        public Status Alarm { get; set; }
        public Status WIM { get; set; }
    }

    public class Status
    {
        public int HardwareId { get; set; }
        public string Description { get; set; }
        public bool IsDown { get; set; }
        /// <summary>
        /// Not nullable, so if it is never set it holds DateTime.MinValue.
        /// </summary>
        public DateTime Upatetime { get; set; }
        public bool IsCritical { get; set; }
        public string IOType { get; set; }
        public bool DefaultState { get; set; }
        public bool IsAttached { get; set; } 
    }

    public class HardwareStatusFromLane
    {
        public int LaneId { get; set; }

        /// <summary>
        /// Unlike Hardware.LastUpdateTime this is not nullable, and it defaults to
        /// DateTime.MinValue when unset.
        /// </summary>
        public DateTime UpdateTime { get; set; }
        public string DataFromLane { get; set; }
        public string DataFromAvc { get; set; }
    }
}
