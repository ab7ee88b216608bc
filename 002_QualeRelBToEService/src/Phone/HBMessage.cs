/*
 * Defines the heartbeat message: a single-chunk HB message whose two content bytes are zero, so
 * its payload's second byte is 0xC1 and third byte is 2.
 */
using log4net;
using QualeRel.BToE.Service.Util;

namespace QualeRel.BToE.Service.Phone
{
    public class HBMessage : BToEMessage
    {
        private static ILog _log = LogUtil.GetLogger("HBMessageLog");

        const int _HB_MESSAGE_CONTENT_SIZE = 2;
        
        public HBMessage(BToEMessageReportType reportType)
            : base(reportType, BToEMessageType.HB, BToEMessageChunkPositionType.FIRST_AND_LAST_CHUNK, _HB_MESSAGE_CONTENT_SIZE, new byte[_HB_MESSAGE_CONTENT_SIZE])
        {
            
        }
    }
}
