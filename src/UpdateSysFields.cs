/*
 * Groups a serial, a company id, a count and two timestamps, all reset by Init at construction to
 * null, zero or DateTime.MinValue.
 */
using System;

namespace BrineZa
{
    public class UpdateSysFields
    {
        public string SerialNo { get; set; }
        public string CompanyId { get; set; }
        public int Count { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }

        public UpdateSysFields()
        {
            Init();
        }

        void Init()
        {
            SerialNo = null;
            CompanyId = null;
            Count = 0;
            // Unassigned timestamps stay at DateTime.MinValue, not the current time.
            CreatedDate = DateTime.MinValue;
            UpdatedDate = DateTime.MinValue;
        }
    }
}
