/*
 * Sends OBPGetSerialNumber and OBPGetFWRevision against ReplyIO, which accepts every send and
 * hands out a prepared 64-byte reply in the order it is read. Each test then checks the result of
 * Send and the status left in the response buffer.
 */
using System;
using Xunit;
using static X_Updater.MainForm;

namespace X_Updater.Tests
{
    // The rules of OBPMessage and OBPBuffer that the jobs rest on, fed with replies of the test's own.
    public class ObpRulesTests
    {
        private class ReplyIO : ISendReceive
        {
            private byte[] mReply;
            private int mOffset = 0;

            public ReplyIO(byte[] reply) { mReply = reply; }
            public SendReceiveStatus sendBytes(byte[] data, int offset, int numBytes) { return SendReceiveStatus.IO_SUCCESS; }
            public SendReceiveStatus receiveBytes(byte[] data, int offset, int numBytes)
            {
                // Each read continues from where the last one stopped; reading past the 64 bytes
                // makes Array.Copy throw.
                Array.Copy(mReply, mOffset, data, offset, numBytes);
                mOffset += numBytes;
                return SendReceiveStatus.IO_SUCCESS;
            }
            public void setSendTimeout(int timeoutMS) { }
            public void setReceiveTimeout(int timeoutMS) { }
        }

        /// <summary>
        /// Lays out a reply as the stub does: start bytes at 0..1, flags little-endian at 4..5, the
        /// immediate data length at 23 with the data from 24, and BytesRemaining at 40.
        /// </summary>
        private static byte[] Reply(byte startByte0, byte bytesRemaining, ushort flags, byte[] immediateData)
        {
            byte[] reply = new byte[64];
            reply[0] = startByte0;
            reply[1] = 0xC0;
            BitConverter.GetBytes(flags).CopyTo(reply, 4);
            reply[23] = (byte)immediateData.Length;
            immediateData.CopyTo(reply, 24);
            reply[40] = bytesRemaining;
            return reply;
        }

        private static readonly byte[] SERIAL = { (byte)'S', (byte)'R', (byte)'2' };

        // wrong start bytes; a BytesRemaining under the 20 bytes of immediate data and checksum
        [Theory]
        [InlineData(0x00, 20, SendReceiveStatus.IO_INVALID_DATA)]
        [InlineData(0xC1, 19, SendReceiveStatus.IO_INSUFFICIENT_DATA)]
        public void MalformedReplyFailsTheMessage(byte startByte0, byte bytesRemaining, SendReceiveStatus status)
        {
            // The failure status is read from the response buffer, not from the message.
            OBPBuffer response = new OBPBuffer(1024);
            OBPGetSerialNumber message = new OBPGetSerialNumber(new ReplyIO(Reply(startByte0, bytesRemaining, 0, SERIAL)),
                new OBPBuffer(1024), response);
            Assert.False(message.Send());
            Assert.Equal(status, response.IOStatus);
        }

        [Fact]
        public void NackedReplyGivesNoSerialNumberAndNoRevision()
        {
            OBPGetSerialNumber serial = new OBPGetSerialNumber(new ReplyIO(Reply(0xC1, 20, OBPBuffer.FLAG_DEVICE_NACK, SERIAL)),
                new OBPBuffer(1024), new OBPBuffer(1024));
            Assert.True(serial.Send());
            // With the NACK flag set, Send still succeeds, but the immediate data is ignored,
            // which gives an empty serial number.
            Assert.Equal("", serial.SerialNum);

            OBPGetFWRevision revision = new OBPGetFWRevision(new ReplyIO(Reply(0xC1, 20, OBPBuffer.FLAG_DEVICE_NACK, new byte[] { 2, 4, 1, 0 })),
                new OBPBuffer(1024), new OBPBuffer(1024));
            Assert.True(revision.Send());
            // Likewise, the revision bytes 2, 4, 1 are ignored and the revision is 0.
            Assert.Equal(0u, revision.FwRevision);
        }
    }
}
