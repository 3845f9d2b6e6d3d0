/*
 * Holds the fixed text tokens that open the sender's socket messages.
 */
namespace TranSec
{
    public class RequestType
    {
        public RequestType()
        {
        }

        public static readonly string KEY_REQUEST = "REQUEST PUBLIC KEY";

        public static readonly string INCOMING_DATA_HEADER = "INCOMING DATA HEADER";
    }
}
