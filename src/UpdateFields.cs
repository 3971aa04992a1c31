/*
 * Carries company, count, date-range, serial, frequency and version values as one mutable object.
 * The constructor calls the private Init, which sets every property to zero, null or
 * DateTime.MinValue. Callers then fill in values by assignment after construction.
 */
using System;

namespace BrineZa
{
    public class UpdateFields
    {
        public string CompanyId { get; set; }
        public string CompanyDb { get; set; }
        public int CheckCnt { get; set; }
        public int EmployeeCnt { get; set; }
        public int ChkRcdId_HW { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string SerialNo { get; set; }
        public int FreqType { get; set; }
        public string SystemSerialNo { get; set; }
        public string VersionNo { get; set; }

        public UpdateFields()
        {
            Init();
        }

        void Init()
        {
            CompanyId = null;
            CompanyDb = null;
            CheckCnt = 0;
            EmployeeCnt = 0;
            ChkRcdId_HW = 0;
            // Both range dates start at DateTime.MinValue rather than the current time, so an
            // unassigned range reads as the earliest representable date.
            StartDate = DateTime.MinValue;
            EndDate = DateTime.MinValue;
            SerialNo = null;
            FreqType = 0;
            SystemSerialNo = null;
            VersionNo = null;
        }
    }
}
