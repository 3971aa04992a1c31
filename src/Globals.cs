/*
 * Holds the process-wide data connection string that CreatePsqlCommand uses by default.
 */
namespace BrineZa
{
    class Globals
    {
        public static string VELVATRADataConnString
        {
            get;
            set;
        }
        
    }
}
