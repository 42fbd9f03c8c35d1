using System;
using RFIDWrapper;

namespace QuaraLio
{
    /// <summary>
    /// Builds proximity-tag commands in a shared command buffer and shows each reply on the reader
    /// screen. Byte 0 of every command holds the count of parameter bytes that follow it. Byte 0 of
    /// every reply holds the count of reply bytes after it. The card classes build on the same
    /// reader, buffers and message field.
    /// </summary>
    class ISO14443
    {
        protected RFIDReader m_RFReader;

        /// <summary>
        /// Every request reuses both buffers, so a reply must be used before the next request
        /// overwrites it.
        /// </summary>
        protected byte[] m_abyCmdBuf;
        protected byte[] m_abyResBuf;

        protected string m_strMsg;

        public ISO14443(ref RFIDReader RFReader)
        {
            m_RFReader = RFReader;

            m_abyCmdBuf = new byte[312];
            m_abyResBuf = new byte[312];

            m_strMsg = null;
        }

        /// <summary>
        /// Always returns true so it can sit inside the &amp;&amp; chains in CommandFlow. A bad
        /// range throws from Array.Copy instead of returning false.
        /// </summary>
        public bool CopyBuf(byte[] abySource, int nSourceIndex, byte[] abyDest, int nDestIndex, int nLen)
        {
            Array.Copy(abySource, nSourceIndex, abyDest, nDestIndex, nLen);

            return true;

        }

        /// <summary>
        /// Hex without zero padding, so {0x0A, 0x00} gives "0xa 0x0 " and then CRLF.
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
        /// Flow 0 selects a type A card, flow 1 a type B card. The &amp;&amp; chain stops at the
        /// first failing step. An unknown flow number returns false without touching the reader.
        /// </summary>
        public bool CommandFlow(uint dwCmdFlow)
        {
            bool bResult = false;

            byte[] abyUid = new byte[12];
            byte byUidSize = 0;
            byte bySAK = 0;

            switch (dwCmdFlow)
            {
                // REQA, then anticollision and select per cascade level, until a SAK without bit
                // 0x04 tells that the UID is complete.
                case 0:
                    if (REQA() == false) break;

                    for (byte byLevel = 1; byLevel <= 3; byLevel++)
                    {
                        if (Anticollision(byLevel, ref byUidSize, abyUid) == false ||
                            SelectGetSAK(byLevel, byUidSize, abyUid, ref bySAK) == false)
                            break;

                        if ((bySAK & 0x04) == 0x00)
                        {
                            bResult = true;
                            break;
                        }
                    }
                    break;
                // The PUPI sits at reply offset 2 of the ATQB, after the count and 0x50. It is
                // copied before ATTRIB reuses the reply buffer.
                case 1:
                    if (REQB() == true &&
                        CopyBuf(m_abyResBuf, 2, abyUid, 0, 4) == true &&
                        ATTRIB(abyUid) == true)
                    {
                        bResult = true;
                    }
                    break;
            }

            return bResult;
        }

        /// <summary>
        /// Sends the command with the parameters already in m_abyCmdBuf, reads the reply and shows
        /// it after the message set by the caller, whether or not the request succeeded.
        /// </summary>
        private bool SendGetData(string strCmd)
        {
            bool bResult = false;

            if (m_RFReader.SendCommand(strCmd, m_abyCmdBuf) == true)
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

        public bool REQA()
        {
            m_strMsg = "REQA : ";

            m_abyCmdBuf[0] = 0;

            return SendGetData("reqa");
        }

        /// <summary>
        /// The reply bytes of the cascade level (4 UID bytes and their BCC) go into abyUid and
        /// their count into byUidSize, ready for SelectGetSAK.
        /// </summary>
        public bool Anticollision(byte byLevel, ref byte byUidSize, byte[] abyUid)
        {
            m_strMsg = "Anticollision : ";

            m_abyCmdBuf[0] = 1;
            m_abyCmdBuf[1] = byLevel;

            if (SendGetData("anticollision") == false) return false;

            byUidSize = m_abyResBuf[0];
            return CopyBuf(m_abyResBuf, 1, abyUid, 0, byUidSize);
        }

        /// <summary>
        /// Count is the level byte plus byUidSize UID bytes. The SAK is reply byte 1.
        /// </summary>
        public bool SelectGetSAK(byte byLevel, byte byUidSize, byte[] abyUid, ref byte bySAK)
        {
            m_strMsg = "Select : ";

            m_abyCmdBuf[0] = (byte)(1 + byUidSize);
            m_abyCmdBuf[1] = byLevel;
            CopyBuf(abyUid, 0, m_abyCmdBuf, 2, byUidSize);

            if (SendGetData("select") == false) return false;

            bySAK = m_abyResBuf[1];
            return true;
        }

        public bool RATS(byte byFSDI)
        {
            m_strMsg = "RATS : ";

            m_abyCmdBuf[0] = 1;
            m_abyCmdBuf[1] = byFSDI;

            return SendGetData("rats");
        }

        public bool PPSR(byte byCID, byte byDSIDRI)
        {
            m_strMsg = "PPSR : ";

            m_abyCmdBuf[0] = 2;
            m_abyCmdBuf[1] = byCID;
            m_abyCmdBuf[2] = byDSIDRI;

            return SendGetData("ppsr");
        }

        public bool REQB()
        {
            m_strMsg = "REQB : ";

            m_abyCmdBuf[0] = 0;

            return SendGetData("reqb");
        }

        /// <summary>
        /// Count 4: the PUPI from the ATQB.
        /// </summary>
        public bool ATTRIB(byte[] abyPUPI)
        {
            m_strMsg = "ATTRIB : ";

            m_abyCmdBuf[0] = 4;
            CopyBuf(abyPUPI, 0, m_abyCmdBuf, 1, 4);

            return SendGetData("attrib");
        }
    }
}
