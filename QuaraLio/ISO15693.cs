/*
 * Builds ISO 15693 reader requests as length-prefixed byte arrays in one shared command buffer and
 * sends each with the wrapped reader's SendCommand. It then reads the reply into one shared
 * response buffer with GetData and passes a labelled hex dump of that reply to the reader's
 * Lcdchs. Each request method returns true only when both the send and the read report success.
 * CommandFlow chains these methods into numbered test sequences. Each sequence first sets data
 * coding mode 0 and runs an inventory, and all but the first then copy the UID out of the
 * inventory reply into m_abyUID so later addressed requests carry it. Because the buffers and the
 * message are shared fields, each call overwrites what the previous one left there.
 */
using System;
using RFIDWrapper;

namespace QuaraLio
{
    class ISO15693
    {
        /// <summary>
        /// Reader that every request goes through; the constructor keeps the instance the caller
        /// passes in.
        /// </summary>
        protected RFIDReader m_RFReader;

        /// <summary>
        /// Outgoing request where byte 0 holds the count of parameter bytes after it, e.g. 9 for an
        /// addressed Get System Info (mode byte plus 8 UID bytes). Every method reuses it, so bytes
        /// past the current count still hold data from earlier requests.
        /// </summary>
        protected byte[] m_abyCmdBuf;
        /// <summary>
        /// Reply filled by GetData; byte 0 is read as the count of bytes after it, so each log
        /// dumps byte 0 plus that many bytes.
        /// </summary>
        protected byte[] m_abyResBuf;
        /// <summary>
        /// UID copied from the latest inventory reply in CommandFlow; only its first 8 of 16 bytes
        /// are filled and sent.
        /// </summary>
        protected byte[] m_abyUID;

        /// <summary>
        /// Log text that every request rebuilds: a label, then the hex dump of the reply.
        /// </summary>
        protected string m_strMsg;

        /// <summary>
        /// One 4-byte block of test data for CommandFlow case 4, matching the 4 bytes
        /// WriteSingleBlock copies.
        /// </summary>
        protected byte[] abyWriteData;
        /// <summary>
        /// Eight bytes for CommandFlow case 5, written as two 4-byte blocks starting at block 2.
        /// </summary>
        protected byte[] abyWriteMultiData;

        public ISO15693(ref RFIDReader RFReader)
        {
            m_RFReader = RFReader;

            // 312 bytes bounds every request built here; the longest is an addressed multi-block
            // write at 13 bytes plus its data length.
            m_abyCmdBuf = new byte[312];
            m_abyResBuf = new byte[312];
            m_abyUID = new byte[16];

            m_strMsg = null;

            abyWriteData = new byte[4] { 0x11, 0x22, 0x33, 0x44 };
            abyWriteMultiData = new byte[8] { 0x55, 0x66, 0x77, 0x88, 0x99, 0xAA, 0xBB, 0xCC };
        }

        /// <summary>
        /// Thin wrapper over Array.Copy that always returns true so it can sit inside CommandFlow's
        /// &amp;&amp; chains; a bad index or length throws from Array.Copy instead of returning
        /// false.
        /// </summary>
        public bool CopyBuf(byte[] abySource, int nSourceIndex, byte[] abyDest, int nDestIndex, int nLen)
        {
            Array.Copy(abySource, nSourceIndex, abyDest, nDestIndex, nLen);

            return true;

        }

        /// <summary>
        /// Formats nLength bytes as lowercase hex without zero padding, each followed by a space,
        /// and ends with CRLF: {0x0A, 0x11} gives "0xa 0x11 " then CRLF, and nLength 0 gives only
        /// CRLF.
        /// </summary>
        public string BufToString(byte[] abyBuf, int nLength)
        {
            string strTemp = "";
            for (int i = 0; i < nLength; i++)
            {
                strTemp += String.Format("0x{0:x} ", abyBuf[i]);
            }
            strTemp += "\r\n";
            return strTemp;
        }

        /// <summary>
        /// Runs one numbered test sequence; &amp;&amp; stops at the first step that returns false,
        /// and an unknown number returns false without sending anything. InventoryRequest(1, 1, 0,
        /// 0, null) has mask length 0, so the null mask is never copied. Cases 1 to 6 copy 8 bytes
        /// from reply offset 4 into m_abyUID and then pass mode 0, so each later request carries
        /// that UID.
        /// </summary>
        public bool CommandFlow(uint dwCmdFlow)
        {
            bool bResult = false;

            switch (dwCmdFlow)
            {
                case 0:
                    if (ChangeDataCodingMode(0) == true &&
                        InventoryRequest(1, 1, 0, 0, null) == true)
                    {
                        bResult = true;
                    }
                    break;
                case 1:
                    if (ChangeDataCodingMode(0) == true &&
                        InventoryRequest(1, 1, 0, 0, null) == true &&
                        CopyBuf(m_abyResBuf, 4, m_abyUID, 0, 8) == true &&
                        GetSystemInfoRequest(0, m_abyUID) == true)
                    {
                        bResult = true;
                    }
                    break;
                case 2:
                    // Asks for security status starting at block 0 with count 0x1c.
                    if (ChangeDataCodingMode(0) == true &&
                        InventoryRequest(1, 1, 0, 0, null) == true &&
                        CopyBuf(m_abyResBuf, 4, m_abyUID, 0, 8) == true &&
                        GetMultiBlockSecurityStatusRequest(0, 0x00, 0x1c, m_abyUID) == true)
                    {
                        bResult = true;
                    }
                    break;
                case 3:
                    // Sends Stay Quiet to the UID, then an addressed Reset to Ready to the same
                    // UID.
                    if (ChangeDataCodingMode(0) == true &&
                        InventoryRequest(1, 1, 0, 0, null) == true &&
                        CopyBuf(m_abyResBuf, 4, m_abyUID, 0, 8) == true &&
                        StayQuietRequest(m_abyUID) == true &&
                        ResetToReadyRequest(0x00, m_abyUID) == true)
                    {
                        bResult = true;
                    }
                    break;
                case 4:
                    // Writes abyWriteData to block 2 and then reads block 2, so the logged read
                    // shows the block's contents after the write.
                    if (ChangeDataCodingMode(0) == true &&
                        InventoryRequest(1, 1, 0, 0, null) == true &&
                        CopyBuf(m_abyResBuf, 4, m_abyUID, 0, 8) == true &&
                        WriteSingleBlock(0x00, 0x00, 2, abyWriteData, m_abyUID) == true &&
                        ReadSingleBlock(0x00, 0x00, 2, m_abyUID) == true)
                    {
                        bResult = true;
                    }
                    break;
                case 5:
                    // Writes 8 data bytes at block 2 with count byte 2, then reads with the same
                    // block and count.
                    if (ChangeDataCodingMode(0) == true &&
                        InventoryRequest(1, 1, 0, 0, null) == true &&
                        CopyBuf(m_abyResBuf, 4, m_abyUID, 0, 8) == true &&
                        WriteMultiBlockRequest(0x00, 0x00, 0x02, 0x02, 0x08, abyWriteMultiData, m_abyUID) == true &&
                        ReadMultiBlockRequest(0x00, 0x00, 0x02, 0x02, m_abyUID) == true)
                    {
                        bResult = true;
                    }
                    break;
                case 6:
                    // Sets AFI to 1 and back to 0, then DSFID to 1 and back to 0, so a complete
                    // run leaves both at 0 while a failure midway can leave 1 in place.
                    if (ChangeDataCodingMode(0) == true &&
                        InventoryRequest(1, 1, 0, 0, null) == true &&
                        CopyBuf(m_abyResBuf, 4, m_abyUID, 0, 8) == true &&
                        WriteAFI(0x00, 0x00, 0x01, m_abyUID) == true &&
                        WriteAFI(0x00, 0x00, 0x00, m_abyUID) == true &&
                        WriteDSFIDRequest(0x00, 0x00, 0x01, m_abyUID) == true &&
                        WriteDSFIDRequest(0x00, 0x00, 0x00, m_abyUID) == true)
                    {
                        bResult = true;
                    }
                    break;
            }

            return bResult;
        }

        /// <summary>
        /// One parameter byte, the mode, gives count 1. Like every request method here, it logs the
        /// reply whether or not SendCommand and GetData succeeded.
        /// </summary>
        public bool ChangeDataCodingMode(byte byMode)
        {
            bool bResult = false;

            m_strMsg = "Change data coding mode : ";

            m_abyCmdBuf[0] = 1;
            m_abyCmdBuf[1] = byMode;

            if (m_RFReader.SendCommand("changedata mode", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            // Dumps byte 0 plus the count it holds; after a failed exchange this can be whatever
            // the response buffer last held.
            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool InventoryRequest(byte bySlot, byte byAFIF, byte byAFIV, byte byMSKL, byte[] abyMSKV)
        {
            bool bResult = false;

            m_strMsg = "Inventory request : ";

            // Count is 4 fixed bytes (slot, AFI flag, AFI value, mask length) plus byMSKL, e.g. 4
            // when mask length is 0.
            m_abyCmdBuf[0] = (byte)(0x04 + byMSKL);
            m_abyCmdBuf[1] = bySlot;
            m_abyCmdBuf[2] = byAFIF;
            m_abyCmdBuf[3] = byAFIV;
            m_abyCmdBuf[4] = byMSKL;
            // Mask bytes are copied only when a mask length is given, so abyMSKV may be null when
            // byMSKL is 0; 8 bytes are then taken from abyMSKV into offset 5.
            if (byMSKL > 0)
                CopyBuf(abyMSKV, 0, m_abyCmdBuf, 5, 8);

            if (m_RFReader.SendCommand("inventory", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool StayQuietRequest(byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Stay quiet request : ";

            // Count 8 covers only the UID, with no mode byte, so this request always carries a
            // UID.
            m_abyCmdBuf[0] = 0x08;
            CopyBuf(abyUID, 0, m_abyCmdBuf, 1, 8);

            if (m_RFReader.SendCommand("quiet request", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool ResetToReadyRequest(byte byMode, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Reset to ready request : ";

            // Count starts at 1 for the mode byte.
            m_abyCmdBuf[0] = 0x01;
            m_abyCmdBuf[1] = byMode;
            // Mode 0 appends the 8-byte UID after the mode and raises the count to 9; any other
            // mode sends no UID. The other mode-taking requests use the same rule.
            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 0x08;
                CopyBuf(abyUID, 0, m_abyCmdBuf, 2, 8);
            }

            if (m_RFReader.SendCommand("ready request", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool SelectRequest(byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Select request : ";

            // Same layout as StayQuietRequest: count 8 followed by the UID.
            m_abyCmdBuf[0] = 0x08;
            CopyBuf(abyUID, 0, m_abyCmdBuf, 1, 8);

            if (m_RFReader.SendCommand("select request", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool ReadSingleBlock(byte byMode, byte bySEC, byte byBNUM, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Read single block : ";

            // Mode, SEC and block number give count 3; mode 0 adds the UID at offset 4, making 11.
            m_abyCmdBuf[0] = 0x03;
            m_abyCmdBuf[1] = byMode;
            m_abyCmdBuf[2] = bySEC;
            m_abyCmdBuf[3] = byBNUM;
            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 0x08;
                CopyBuf(abyUID, 0, m_abyCmdBuf, 4, 8);
            }

            if (m_RFReader.SendCommand("readsingle block", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool WriteSingleBlock(byte byMode, byte byRESP, byte byBNUM, byte[] abyData, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Write single block : ";

            // Count 7 covers mode, RESP, block number and 4 data bytes; mode 0 puts the UID after
            // the data at offset 8, making 15.
            m_abyCmdBuf[0] = 0x07;
            m_abyCmdBuf[1] = byMode;
            m_abyCmdBuf[2] = byRESP;
            m_abyCmdBuf[3] = byBNUM;
            CopyBuf(abyData, 0, m_abyCmdBuf, 4, 4); // 4 -> bloc size
            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 0x08;
                CopyBuf(abyUID, 0, m_abyCmdBuf, 8, 8);
            }

            if (m_RFReader.SendCommand("writesingle block", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool LockBlockRequest(byte byMode, byte byRESP, byte byBNUM, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Lock block request : ";

            // Mode, RESP and block number give count 3, or 11 with the UID at offset 4.
            m_abyCmdBuf[0] = 0x03;
            m_abyCmdBuf[1] = byMode;
            m_abyCmdBuf[2] = byRESP;
            m_abyCmdBuf[3] = byBNUM;
            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 0x08;
                CopyBuf(abyUID, 0, m_abyCmdBuf, 4, 8);
            }

            if (m_RFReader.SendCommand("lock block", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool GetSystemInfoRequest(byte byMode, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Get system info request : ";

            // Count 1 for the mode, or 9 with the UID at offset 2.
            m_abyCmdBuf[0] = 0x01;
            m_abyCmdBuf[1] = byMode;
            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 0x08;
                CopyBuf(abyUID, 0, m_abyCmdBuf, 2, 8);
            }

            if (m_RFReader.SendCommand("getsystem info", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool ReadMultiBlockRequest(byte byMode, byte bySEC, byte byBNUM, byte byBCNT, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Read multi block request : ";

            // Mode, SEC, first block and block count give count 4; mode 0 puts the UID at offset
            // 5, making 12.
            m_abyCmdBuf[0] = 0x04;
            m_abyCmdBuf[1] = byMode;
            m_abyCmdBuf[2] = bySEC;
            m_abyCmdBuf[3] = byBNUM;
            m_abyCmdBuf[4] = byBCNT;
            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 0x08;
                CopyBuf(abyUID, 0, m_abyCmdBuf, 5, 8);
            }

            if (m_RFReader.SendCommand("readmulti block", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool WriteMultiBlockRequest(byte byMode, byte byRESP, byte byBNUM, byte byBCNT, byte byDataLen, byte[] abyData, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Write multi block request : ";

            // Count is the 4 fixed bytes plus byDataLen, and the UID follows the data. For
            // CommandFlow's 8 bytes, the data fills offsets 5 to 12, the UID fills 13 to 20, and
            // the count becomes 4 + 8 + 8 = 20.
            m_abyCmdBuf[0] = (byte)(0x04 + byDataLen);
            m_abyCmdBuf[1] = byMode;
            m_abyCmdBuf[2] = byRESP;
            m_abyCmdBuf[3] = byBNUM;
            m_abyCmdBuf[4] = byBCNT;
            CopyBuf(abyData, 0, m_abyCmdBuf, 5, byDataLen);
            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 0x08;
                CopyBuf(abyUID, 0, m_abyCmdBuf, (5 + byDataLen), 8);
            }

            if (m_RFReader.SendCommand("writemulti block", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool WriteAFI(byte byMode, byte byRESP, byte byAFIV, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Write AFI : ";

            // Mode, RESP and the new AFI give count 3, or 11 with the UID at offset 4.
            m_abyCmdBuf[0] = 3;
            m_abyCmdBuf[1] = byMode;
            m_abyCmdBuf[2] = byRESP;
            m_abyCmdBuf[3] = byAFIV;

            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 8;
                CopyBuf(abyUID, 0, m_abyCmdBuf, 4, 8);
            }

            if (m_RFReader.SendCommand("write afi", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool LockAFIRequest(byte byMode, byte byRESP, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Lock AFI request : ";

            // Mode and RESP give count 2, or 10 with the UID at offset 3.
            m_abyCmdBuf[0] = 0x02;
            m_abyCmdBuf[1] = byMode;
            m_abyCmdBuf[2] = byRESP;
            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 0x08;
                CopyBuf(abyUID, 0, m_abyCmdBuf, 3, 8);
            }

            if (m_RFReader.SendCommand("lock afi", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool WriteDSFIDRequest(byte byMode, byte byRESP, byte byDSFID, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Write DSFID request : ";

            // Same layout as WriteAFI, with the DSFID value in place of the AFI.
            m_abyCmdBuf[0] = 3;
            m_abyCmdBuf[1] = byMode;
            m_abyCmdBuf[2] = byRESP;
            m_abyCmdBuf[3] = byDSFID;

            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 8;
                CopyBuf(abyUID, 0, m_abyCmdBuf, 4, 8);
            }

            if (m_RFReader.SendCommand("write dsfid", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool LockDSFIDRequest(byte byMode, byte byRESP, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Lock DSFID request : ";

            // Same layout as LockAFIRequest.
            m_abyCmdBuf[0] = 0x02;
            m_abyCmdBuf[1] = byMode;
            m_abyCmdBuf[2] = byRESP;
            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 0x08;
                CopyBuf(abyUID, 0, m_abyCmdBuf, 3, 8);
            }

            if (m_RFReader.SendCommand("lock dsfid", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }

        public bool GetMultiBlockSecurityStatusRequest(byte byMode, byte byBNUM, byte byBCNT, byte[] abyUID)
        {
            bool bResult = false;

            m_strMsg = "Get multi block secure status request : ";

            // Mode, first block and block count give count 3, or 11 with the UID at offset 4.
            m_abyCmdBuf[0] = 0x03;
            m_abyCmdBuf[1] = byMode;
            m_abyCmdBuf[2] = byBNUM;
            m_abyCmdBuf[3] = byBCNT;
            if (byMode == 0x00)
            {
                m_abyCmdBuf[0] += 0x08;
                CopyBuf(abyUID, 0, m_abyCmdBuf, 4, 8);
            }

            if (m_RFReader.SendCommand("get bss", m_abyCmdBuf) == true)
            {
                if (m_RFReader.GetData(m_abyResBuf) == true)
                {
                    bResult = true;
                }
            }

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);

            return bResult;
        }
    }
}
