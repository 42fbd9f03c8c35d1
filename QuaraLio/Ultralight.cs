/*
 * Reads and writes blocks 4 to 7 of a card on top of an ISO 14443 base class. DetectCard activates
 * a card through the inherited REQA, anticollision, select, RATS and PPS calls.
 * UltralightCommandFlow then calls ReadBlock or WriteBlock for each block. Those two build
 * length-prefixed requests in the inherited command buffer, send them through the inherited reader
 * and log the reply.
 */
using System;
using System.Text;
using RFIDWrapper;

namespace QuaraLio
{
    class Ultralight : ISO14443
    {
        /// <summary>
        /// Four blocks of test data that UltralightCommandFlow case 1 writes to addresses 4, 5, 6
        /// and 7 in that order.
        /// </summary>
        private byte[] abyWriteDataA;
        private byte[] abyWriteDataB;
        private byte[] abyWriteDataC;
        private byte[] abyWriteDataD;

        public Ultralight(ref RFIDReader clsRFReader) : base(ref clsRFReader)
        {
            // 초기 쓰기 블록값
            abyWriteDataA = new byte[4] { 0x01, 0x02, 0x03, 0x04 };
            abyWriteDataB = new byte[4] { 0x05, 0x06, 0x07, 0x08 };
            abyWriteDataC = new byte[4] { 0x09, 0x0A, 0x0B, 0x0C };
            abyWriteDataD = new byte[4] { 0x0D, 0x0E, 0x0F, 0x10 };
        }

        /// <summary>
        /// Copies the low nCopySize bytes of nData, in BitConverter's machine byte order, into
        /// abyBuf at nIndex. On a little-endian machine, 0x01020304 with size 2 writes 04 03;
        /// nCopySize above 4 throws.
        /// </summary>
        private void CopyToBytes(byte[] abyBuf, int nData, int nIndex, int nCopySize)
        {
            byte[] abyData = BitConverter.GetBytes(nData);
            Array.Copy(abyData, 0, abyBuf, nIndex, nCopySize);
        }

        /// <summary>
        /// Sends REQA, then runs anticollision and select for up to three cascade levels. A SAK
        /// with bit 0x04 clear means the UID is complete and ends the loop with success. If all
        /// three levels leave that bit set, or any step fails, the result stays false.
        /// </summary>
        public bool DetectCard()
        {
            bool bResult = false;

            byte byUidSize;
            byte bySAK;

            byte[] abyUID = new byte[12];

            byUidSize = 0;
            bySAK = 0;

            // REQA
            if (REQA() == false) return bResult;

            // Anticollision, Select
            for (int i = 0; i < 3; i++)
            {
                // AC/SC
                if (Anticollision((byte)(i + 1), ref byUidSize, abyUID) == false ||
                    SelectGetSAK((byte)(i + 1), byUidSize, abyUID, ref bySAK) == false)
                {
                    bResult = false;
                    break;
                }

                // complete select procedure
                if ((bySAK & 0x04) == 0x00)
                {
                    bResult = true;
                    break;
                }
            }

            // RATS
            if ((bySAK & 0x20) == 0x20)
            {
                // SAK bit 0x20 marks ISO 14443-4 support, so RATS and PPS follow, and their
                // failure turns a success into false. This check also runs after a failed select,
                // using whatever bySAK holds, but the result is then already false.
                if (RATS(0x01) == false || PPSR(0x01, 0x00) == false)
                    bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Ultralight command를 실행하는 함수
        /// </summary>
        /// <param name="dwCmdFlow"> 실행 할 Command 번호 </param>
        public bool UltralightCommandFlow(uint dwCmdFlow)
        {
            bool bResult = false;

            switch (dwCmdFlow)
            {
                // Reads addresses 4 to 7 in turn after activating the card, stopping at the first
                // failure.
                case 0x00:
                    if (DetectCard() == true &&
                        ReadBlock(0x04) == true &&
                        ReadBlock(0x05) == true &&
                        ReadBlock(0x06) == true &&
                        ReadBlock(0x07) == true)
                    {
                        bResult = true;
                    }
                    break;
                case 0x01:
                    // Writes the four 4-byte test blocks to addresses 4 to 7, stopping at the
                    // first failure.
                    if (DetectCard() == true &&
                        WriteBlock(0x04, 0x04, abyWriteDataA) == true &&
                        WriteBlock(0x05, 0x04, abyWriteDataB) == true &&
                        WriteBlock(0x06, 0x04, abyWriteDataC) == true &&
                        WriteBlock(0x07, 0x04, abyWriteDataD) == true)
                    {
                        bResult = true;
                    }
                    break;
            }

            return bResult;
        }

        #region Real Command Function

        // Real Command Function

        /// <summary>
        ///  Read Block Function
        /// </summary>
        /// <param name="byBlockAddress">read address</param>
        public bool ReadBlock(byte byBlockAddress)
        {
            bool bResult = false;

            m_strMsg = "Read block : ";

            // Count 1: only the block address follows.
            m_abyCmdBuf[0] = 0x01;
            m_abyCmdBuf[1] = byBlockAddress;

            if (m_RFReader.SendCommand("read block", m_abyCmdBuf) == true)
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

        public bool WriteBlock(byte byBlockAddress, byte byDataLen, byte[] abyData)
        {
            bool bResult = false;

            m_strMsg = "Write block : ";

            // Count is the address byte plus byDataLen, e.g. 5 for the 4-byte writes above.
            m_abyCmdBuf[0] = (byte)(0x01 + byDataLen);
            m_abyCmdBuf[1] = byBlockAddress;
            CopyBuf(abyData, 0, m_abyCmdBuf, 2, byDataLen);

            if (m_RFReader.SendCommand("write block", m_abyCmdBuf) == true)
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

        #endregion

    }
}
