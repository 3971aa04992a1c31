/*
 * Groups fixed values under nested static classes: integer codes for company categories and
 * reporting classes, and string names of tables, ini files and counters.
 */
namespace BrineZa
{
    class Constants
    {
        public static class CompanyCategory
        {
            /// <summary>
            /// Codes run consecutively from zero, so a stored value outside 0 to 5 matches none of
            /// these names.
            /// </summary>
            public const int
                Standard = 0,
                PayrollServiceClient = 1,
                PayrollServiceParent = 2,
                ProfessionalEmpOrganization = 3,
                FiscalAgent = 4,
                StaffingCompany = 5;
        }

        public static class ReportingClass
        {
            /// <summary>
            /// Only two codes exist here, so any other stored value has no named meaning.
            /// </summary>
            public const int
                W2 = 0,
                Ten99 = 1;
        }

        public static class TableNames
        {
            /// <summary>
            /// Not every entry is a table: the first two are file names ending in .ini, and several
            /// end in Cnt.
            /// </summary>
            public const string
                Velvatra4Ini = "Velvatra4.ini",
                Velvatra4NpIni = "Velvatra4np.ini",
                PrCheck = "Pr_Ck3",
                PrEmployee = "Pr_Em3",
                SmCompany = "Sm_Cmpy6",
                PrClient = "Pr_Clnt3",
                SmInFD2 = "Sm_InFD2",
                NpInFD2 = "Np_InFD2",
                PrW2Bal = "Pr_W2Bal3",
                PrTaxRespA = "Pr_TaxRespA",
                ApCheck = "Ap_Ck",
                CheckCnt = "CheckCnt",
                ClntChkCnt = "ClntChkCnt",
                W21099Cnt = "W21099Cnt",
                SymCnt = "SymCnt",
                ApCheckCnt = "ApCheckCnt";
        }




    }
}
