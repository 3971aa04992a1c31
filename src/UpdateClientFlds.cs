/*
 * Holds two integer counts and a client code string, which the constructor resets to zero and null
 * through Init.
 */
namespace BrineZa
{
    public class UpdateClientFlds
    {
        public int ChkCntId { get; set; }
        public int ClntPRChkCnt { get; set; }
        public string ClientCode { get; set; }

        public UpdateClientFlds()
        {
            Init();
        }

        void Init()
        {
            ChkCntId = 0;
            ClntPRChkCnt = 0;
            ClientCode = null;
        }
    }
}
