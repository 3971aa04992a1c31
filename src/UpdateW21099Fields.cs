/*
 * Holds a company id, two separate counts, a year, a received date and a serial number, all
 * cleared by Init when constructed.
 */
using System;

namespace BrineZa
{
    public class UpdateW21099Fields
    {
        public string CompanyId { get; set; }
        public int CountW2 { get; set; }
        public int Count1099 { get; set; }
        public int Year { get; set; }
        public DateTime DateReceived { get; set; }
        public string SerialNo { get; set; }

        public UpdateW21099Fields()
        {
            Init();
        }

        void Init()
        {
            CountW2 = 0;
            Count1099 = 0;
            // Year defaults to 0 rather than any current year, so it holds a real value only after
            // a caller assigns it.
            Year = 0;
            CompanyId = null;
            DateReceived = DateTime.MinValue;
            SerialNo = null;
        }
    }
}
