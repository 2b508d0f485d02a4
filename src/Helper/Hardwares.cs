/*
 * Two flat records of equipment status fields, keyed by project, plaza and equipment config ids.
 * Hardwares pairs a current status with an optional last status. HighwayCurrentStatusList adds
 * ticket and approval fields, and its dates are nullable.
 */
using System;

namespace RalleLor.TMS.CRIMS.Service.Helper
{
    public class Hardwares
    {

        public int ProjectID { get; set; }
        public int PlazaID { get; set; }
        public int EquipmentConfigID { get; set; }
        public int EquipmentConfigDtlID { get; set; }
        public int CommunicationTypeID { get; set; }
        public string DefaultValue1 { get; set; }
        public string DefaultValue2 { get; set; }
        public string IPAddress { get; set; }
        public string EquipmentAddress { get; set; }
        /// <summary>
        /// CurrentStatus defaults to false, while LastStatus is nullable, so a missing previous
        /// value shows as null rather than false.
        /// </summary>
        public bool CurrentStatus { get; set; }
        public bool? LastStatus { get; set; }
        public DateTime DownTime { get; set; }
        public int EquipStatusId { get; set; }
        public int EquipCurrentStatusId { get; set; }
        public int MTTEQUIPSTSID { get; set; }
        public int EquipmentStatusTypeID { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Flags such as IsManualStatus and Active are ints, not bools, so any integer can appear
        /// in them.
        /// </summary>
        public int IsManualStatus { get; set; }
        public int Active { get; set; }
        public int AddedBy { get; set; }
        public DateTime AddedDate { get; set; }
    }

    public class HighwayCurrentStatusList
    {
        public int ProjectID { get; set; }
        public int PlazaID { get; set; }
        public int EquipmentConfigID { get; set; }
        public int EquipmentConfigDtlID { get; set; }
        public int EquipCurrentStatusId { get; set; }
        public int MTTEQUIPSTSID { get; set; }
        public int EquipmentStatusTypeID { get; set; }
        /// <summary>
        /// Dates here are nullable, unlike DownTime, LastUpdateTime and AddedDate in Hardwares,
        /// which default to DateTime.MinValue when unset.
        /// </summary>
        public DateTime? LastUpdateTime { get; set; }
        public string Reason { get; set; }
        public int IsManualStatus { get; set; }
        public int Active { get; set; }
        public int IsTicketGenerate { get; set; }
        public int AddedBy { get; set; }
        public DateTime? AddedDate { get; set; }
        public int IsApproved { get; set; }
        public DateTime? ApprovedDate { get; set; }
        public int ApprovedBy { get; set; }
        public int ModifyBy { get; set; }
        public DateTime? ModifyDate { get; set; }
    }
}
