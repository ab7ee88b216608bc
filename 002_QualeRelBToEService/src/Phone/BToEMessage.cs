/*
 * Packs a report type, a message type, a chunk position and content into a 33-byte payload. Parse
 * reads the leading bytes of a received payload back into those fields.
 */
using System;
using log4net;
using QualeRel.BToE.Service.Util;

namespace QualeRel.BToE.Service.Phone
{
    public class BToEMessage
    {
        private static ILog _log = LogUtil.GetLogger("BToEMessageLog");

        public enum BToEMessageReportType :
            byte
        {
            OUTPUT_REPORT = 0x03,
            INPUT_REPORT = 0x04
        }

        public enum BToEMessageType : byte
        {
            HB = 0x01,
            GRUU = 0x02,
            SIGN_IN_HELP_REQUEST = 0x03,
            DISMISS_SIGN_IN_HELP = 0x04,
            CREDENTIALS = 0x05,
            PROMPT_FOR_DESKPHONE_SIGN_OUT = 0x06,
            SIGN_OUT_DESKPHONE_USER = 0x07
        };


        public enum BToEMessageChunkPositionType : byte
        {
            MIDDLE_CHUNK = 0x00,
            FIRST_CHUNK = 0x01,
            LAST_CHUNK = 0x02,
            FIRST_AND_LAST_CHUNK = 0x03
        };


        public BToEMessageReportType ReportType { get; set; }

        public BToEMessageType MessageType { get; set; }

        public BToEMessageChunkPositionType ChunkPositionType { get; set; }

        public UInt16 MessageContentSize { get; set; }

        public byte[] MessageContent { get; set; }

        public byte[] Payload { get; set; }

        const int _PAYLOAD_SIZE = 33;

        public BToEMessage(BToEMessageReportType reportType, BToEMessageType messageType, BToEMessageChunkPositionType chunkPositionType, UInt16 messageContentSize, byte[] messageContent)
        {
            ReportType = reportType;
            MessageType = messageType;
            ChunkPositionType = chunkPositionType;
            MessageContentSize = messageContentSize;
            MessageContent = messageContent;
            // Always 33 bytes whatever the content size; unused trailing bytes stay 0.
            Payload = new byte[_PAYLOAD_SIZE];
            int start = 0;

            Payload[start++] = (byte)reportType;
            byte x = (byte)messageType;
            byte y = (byte)chunkPositionType;
            // The low 4 bits hold the message type and bits 6–7 the chunk position; e.g. HB (1)
            // with FIRST_AND_LAST_CHUNK (3) gives 0x01 | 0xC0 = 0xC1.
            Payload[start++] = (byte)(((x & 0x0F) | ((y & 0x03) << 6)));
            Payload[start++] = (byte)(messageContentSize & 0xFF);
            Payload[start++] = (byte)(messageContentSize & 0x08);
            // Content starts at offset 4, so more than 29 content bytes makes Array.Copy throw.
            Array.Copy(messageContent, 0, Payload, start, messageContent.Length);
        }

        public BToEMessage() 
        {
        }

        /// <summary>
        /// Decodes only the first two bytes and keeps the whole array as Payload.
        /// MessageContentSize and MessageContent stay unset, and an array shorter than two bytes
        /// throws.
        /// </summary>
        public static BToEMessage Parse(byte[] pArr)
        {
            int start = 0;
            return new BToEMessage
            {
                Payload = pArr,
                ReportType = (BToEMessageReportType)pArr[start++],
                MessageType = (BToEMessageType)(pArr[start] & 0x0F),
                ChunkPositionType = (BToEMessageChunkPositionType)((pArr[start++] >> 6) & 0x03)
            };
        }
    }
}
