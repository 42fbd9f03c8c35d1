/*
 * Runs the CTS512B command sequences on top of the ISO14443 base class, reusing its command
 * buffer, response buffer, message string and reader. CTS512BCommandFlow maps a command-list index
 * to a chain of single-exchange methods joined by &&, so the first failing step stops the chain
 * and the flow returns false. Each exchange method first writes a byte count at index 0 of the
 * command buffer, followed by that many argument bytes. It then sends a named command, reads the
 * reply into the response buffer, and shows the step name and the reply on the reader's display.
 */
using System;
namespace QuaraLio
{
	class CTS512B : ISO14443
	{
		public CTS512B(ref RFIDWrapper.RFIDReader clsRFReader):base(ref clsRFReader)
		{
		}

		/// <summary>
		/// dwCmdFlow follows the order of the command list the form builds for this card: 0
		/// selects, 1 selects and then runs read, write, update and multi-read, and 2 selects and
		/// then deactivates. Any other value returns false without touching the reader.
		/// </summary>
		public bool CTS512BCommandFlow(UInt32 dwCmdFlow)
		{
			bool bRes = false;

			switch(dwCmdFlow)
			{
				case 0: // SELECT
					// Select's arguments are read only after Identify has run, because &&
					// evaluates left to right, so they are bytes 1 and 2 of Identify's reply.
					if((RequestT()) && (Identify()) && (Select(m_abyResBuf[1], m_abyResBuf[2])))	bRes = true;
					break;
				case 1: // SELECT, READ/WRITE/UPDATE/MULTIREAD
					// The addresses and data bytes are fixed, and the write targets the same
					// address that was just read.
					if((RequestT()) && (Identify()) && (Select(m_abyResBuf[1], m_abyResBuf[2]))
						&& (Read(8)) && (Write(8, 0x11, 0x22)) && (Update(7, 0x33, 0x44)) && (MultiRead(6)))
						bRes = true;
					break;
				case 2: // DEACTIVATE
					if((RequestT()) && (Identify()) && (Select(m_abyResBuf[1], m_abyResBuf[2])) && (Deactivate()))	bRes = true;
					break;
				default:
					break;
			}

			return bRes;
		}

		public bool RequestT()
		{
			bool bRes = false;

			m_strMsg = "Request T : ";

			m_abyCmdBuf[0] = 0; //Count
			if(m_RFReader.SendCommand("ctx reqt", m_abyCmdBuf)  && m_RFReader.GetData(m_abyResBuf))
				bRes = true;

			// Index 0 of the reply holds its byte count, so count + 1 bytes are shown with the
			// count included; a count of 2 shows three bytes. The message is built and shown even
			// when the exchange failed, from whatever the response buffer then holds.
			m_strMsg += BufToString(m_abyResBuf, (m_abyResBuf[0] + 1));
			m_RFReader.Lcdchs(m_strMsg);

			return bRes;
		}

		public bool Identify()
		{
			bool bRes = false;

			m_strMsg = "Identify : ";

			m_abyCmdBuf[0] = 0; //Count
			if(m_RFReader.SendCommand("ctx identify", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
				bRes = true;

			m_strMsg += BufToString(m_abyResBuf, (m_abyResBuf[0] + 1));
			m_RFReader.Lcdchs(m_strMsg);

			return bRes;
		}

		public bool Select(byte bySerialNumMsb, byte bySerialNumLsb)
		{
			bool bRes = false;

			m_strMsg = "Select : ";

			m_abyCmdBuf[0] = 2; //Count
			m_abyCmdBuf[1] = bySerialNumMsb;
			m_abyCmdBuf[2] = bySerialNumLsb;

			if(m_RFReader.SendCommand("ctx select", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf)) 
				bRes = true;

			m_strMsg += BufToString(m_abyResBuf, (m_abyResBuf[0] + 1));
			m_RFReader.Lcdchs(m_strMsg);

			return bRes;
		}

		public bool SelectAll()
		{
			bool bRes = false;

			m_strMsg = "Select all : ";

			m_abyCmdBuf[0] = 0; //Count
			if(m_RFReader.SendCommand("ctx selectall", m_abyCmdBuf) &&  m_RFReader.GetData(m_abyResBuf)) 
				bRes = true;

			m_strMsg += BufToString(m_abyResBuf, (m_abyResBuf[0] + 1));
			m_RFReader.Lcdchs(m_strMsg);

			return bRes;
		}

		public bool Read(byte byAddr)
		{
			bool bRes = false;

			m_strMsg = "Read : ";

			m_abyCmdBuf[0] = 1; //Count
			m_abyCmdBuf[1] = byAddr;

			if(m_RFReader.SendCommand("ctx read", m_abyCmdBuf) &&  m_RFReader.GetData(m_abyResBuf))
				bRes = true;

			m_strMsg += BufToString(m_abyResBuf, (m_abyResBuf[0] + 1));
			m_RFReader.Lcdchs(m_strMsg);

			return bRes;
		}

		public bool Write(byte byAddr, byte byDataMsb, byte byDataLsb)
		{
			bool bRes = false;

			m_strMsg = "Write : ";

			m_abyCmdBuf[0] = 3; //Count
			m_abyCmdBuf[1] = byAddr;
			m_abyCmdBuf[2] = byDataMsb;
			m_abyCmdBuf[3] = byDataLsb;

			if(m_RFReader.SendCommand("ctx write", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
				bRes = true;

			m_strMsg += BufToString(m_abyResBuf, (m_abyResBuf[0] + 1));
			m_RFReader.Lcdchs(m_strMsg);

			return bRes;
		}

		public bool Update(byte byAddr, byte byDataMsb, byte byDataLsb)
		{
			bool bRes = false;

			m_strMsg = "Update : ";

			m_abyCmdBuf[0] = 3; //Count
			m_abyCmdBuf[1] = byAddr;
			m_abyCmdBuf[2] = byDataMsb;
			m_abyCmdBuf[3] = byDataLsb;

			if(m_RFReader.SendCommand("ctx update", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf)) 
				bRes = true;

			m_strMsg += BufToString(m_abyResBuf, (m_abyResBuf[0] + 1));
			m_RFReader.Lcdchs(m_strMsg);

			return bRes;
		}

		public bool Deactivate()
		{
			bool bRes = false;

			m_strMsg = "Deactivate : ";

			m_abyCmdBuf[0] = 0; //Count
			if(m_RFReader.SendCommand("ctx deactivate", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
				bRes = true;

			m_strMsg += BufToString(m_abyResBuf, (m_abyResBuf[0] + 1));
			m_RFReader.Lcdchs(m_strMsg);

			return bRes;
		}

		public bool MultiRead(byte byAddBlkAddr)
		{
			bool bRes = false;

			m_strMsg = "Multi read : ";

			m_abyCmdBuf[0] = 1; //Count
			m_abyCmdBuf[1] = byAddBlkAddr;

			if(m_RFReader.SendCommand("ctx multiread", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
				bRes = true;

			m_strMsg += BufToString(m_abyResBuf, (m_abyResBuf[0] + 1));
			m_RFReader.Lcdchs(m_strMsg);

			return bRes;
		}
	}
}
