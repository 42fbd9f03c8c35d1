using System;
using System.Text;
using QuaraLio;

namespace RFIDWrapper
{
    /// <summary>
    /// Wraps BBRFReader for the form and the card classes. Native status codes become bool
    /// results, so each call can sit inside the &amp;&amp; chains of the command flows, and every
    /// message goes to the form's board.
    /// </summary>
    public class RFIDReader
    {
        private QuaraLio.QuaraLio m_frmMain;
        private BBRFReader m_BBRFReader;

        /// <summary>
        /// One parameter byte at most, for the reader commands sent from here.
        /// </summary>
        private byte[] m_abyCmdBuf;
        private byte[] m_abyResBuf;

        public RFIDReader(QuaraLio.QuaraLio frmMain)
        {
            m_frmMain = frmMain;
            m_BBRFReader = new BBRFReader();

            m_abyCmdBuf = new byte[2];
            m_abyResBuf = new byte[312];
        }

        /// <summary>
        /// The native side answers 1 when the port opened.
        /// </summary>
        public bool OpenComm(string strCommDevice, byte byAutoDetect, uint dwBaudRate, byte byProtocol)
        {
            CommSettings commsetting;

            commsetting.baudrate = dwBaudRate;
            commsetting.protocol = (SByte)byProtocol;

            return m_BBRFReader.OpenComm(strCommDevice, byAutoDetect, commsetting) == 1;
        }

        public bool CloseComm()
        {
            m_BBRFReader.CloseComm();

            return true;
        }

        /// <summary>
        /// The native side answers 0 when the reader opened.
        /// </summary>
        public bool OpenReader(byte byId, short sReaderType)
        {
            return m_BBRFReader.OpenReader(byId, sReaderType) == 0;
        }

        public bool CloseReader()
        {
            return m_BBRFReader.CloseReader() == 0;
        }

        /// <summary>
        /// The command name goes as ASCII bytes with an ending NUL. abyData holds the count of
        /// parameter bytes at index 0, then the parameters.
        /// </summary>
        public bool SendCommand(string strCmd, byte[] abyData)
        {
            return m_BBRFReader.SendCommand(Encoding.ASCII.GetBytes(strCmd + "\0"), abyData) == 1;
        }

        /// <summary>
        /// A failed command leaves its status as the one reply byte, so the reply is true only
        /// for status 0 with at least one byte.
        /// </summary>
        public bool GetData(byte[] abyResult)
        {
            return m_BBRFReader.GetData(abyResult) == 0 && abyResult[0] > 0;
        }

        public bool ResetField()
        {
            // Count 0: this command takes no parameters.
            m_abyCmdBuf[0] = 0;

            return SendCommand("reset field", m_abyCmdBuf) && GetData(m_abyResBuf);
        }

        /// <summary>
        /// 97 ('a') for ISO 14443 A, 98 ('b') for ISO 14443 B, 100 ('d') for ISO 15693.
        /// </summary>
        public bool SetTagType(byte byTagType)
        {
            m_abyCmdBuf[0] = 1;
            m_abyCmdBuf[1] = byTagType;

            return SendCommand("set tagtype", m_abyCmdBuf) && GetData(m_abyResBuf);
        }

        /// <summary>
        /// Shows the message on the form's board.
        /// </summary>
        public void Lcdchs(string strMsg)
        {
            m_frmMain.ShowMsg(strMsg);
        }
    }
}
