/*
 * Pairs a host name, as listed by net view, with an IP address.
 */
namespace TranSec
{
    public class ReceiverNetStats
    {
        #region Properties

        public string SystemName { get; set; }

        public string IpAddress { get; set; }

        #endregion Properties
    }
}
