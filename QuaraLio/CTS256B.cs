using RFIDWrapper;

namespace QuaraLio
{
    /// <summary>
    /// Each command method here uses the same buffer layout as the other card classes: the count of
    /// following bytes at index 0, then the parameters. The reply is shown on the screen.
    /// </summary>
    class CTS256B : ISO14443
    {
        /// <summary>
        /// Class Constructor for CTS256B class.
        /// </summary>
        /// <param name="clsRFReader">RFReader object.</param>
        public CTS256B(ref RFIDReader clsRFReader)
            : base(ref clsRFReader)
        {
        }

        /// <summary>
        /// Operate CTS256B card through set command flow.
        /// Command flow is listed below.\n
        /// FLOW = 0\n
        /// 1. Request T\n
        /// 2. Ready\n
        /// 3. Read mem addr 0x05\n
        /// 4. Desactivate\n
        ///\n
        /// FLOW = 1\n
        /// 1. Request T\n
        /// 2. Ready\n
        /// 3. Read mem addr 0x05\n
        /// 4. Write mem addr 0x05, data is 0xAB, 0xCD\n
        /// 5. Read mem addr 0x05\n
        /// 6. Desactivate\n
        ///\n
        /// FLOW = 2\n
        /// 1. Request T\n
        /// 2. Ready\n
        /// 3. Read mem addr 0x05\n
        /// 4. Erase mem addr 0x05\n
        /// 5. Read mem addr 0x05\n
        /// 6. Desactivate\n
        /// </summary>
        /// <param name="dwCmdFlow">COMMAND_FLOW_CTS256B_READ ~ COMMAND_FLOW_CTS256B_ERASE.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool CTS256BCommandFlow(uint dwCmdFlow){
            // Any dwCmdFlow outside 0 to 2 returns false without sending a command.
            bool bRet = false;
	
            // RequestT and Ready always come before any memory access, and Desactivate comes last.
            // The && chain stops at the first failure, so Desactivate is sent only when every
            // earlier step succeeded.
            switch(dwCmdFlow){
		
            case 0:
                if (RequestT() &&
                    Ready() &&
                    Read(5) &&
                    Desactivate())
                    bRet = true;
                break;

            case 1:
                // Reading before and after the write puts both the old and the new contents of
                // address 5 on the screen.
                if (RequestT() &&
                    Ready() &&
                    Read(5) &&
                    Write(5, 0xAB, 0xCD) &&
                    Read(5) &&
                    Desactivate())
				
                    bRet = true;
                break;

            case 2:
                if (RequestT() &&
                    Ready() &&
                    Read(5) &&
                    Erase(5) &&
                    Read(5) &&
                    Desactivate())
				
                    bRet = true;
                break;

            };
            return bRet;
        }

        /// <summary>
        /// Request T to open communication with card.\n
        /// The sequence is RequestT.\n
        /// Case is listed below.\n
        /// 1. Send RequestT Command to communicate with card.\n  
        /// </summary>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool RequestT(){
            bool bRet = false;
            m_strMsg = "Request T : ";
	
            // Zero: this command takes no parameters.
            m_abyCmdBuf[0] = 0;
        
            if (m_RFReader.SendCommand("ctx reqt", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;

        }

        /// <summary>
        /// Switch card to ready state.\n
        /// The sequence is Ready.\n
        /// Case is listed below.\n
        /// 1. Send Ready Command to communicate with card.\n  
        /// </summary>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool Ready(){
            bool bRet=false;
            m_strMsg = "Ready : ";

            m_abyCmdBuf[0] = 0;
        
            if (m_RFReader.SendCommand("ctx256b ready", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet = true;

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;
        }

        /// <summary>
        /// Read specified card address.\n
        /// The sequence is Read.\n
        /// Case is listed below.\n
        /// 1. Send Read Command to communicate with card.\n  
        /// </summary>
        /// <param name="byAdd"> Card address to be read.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool Read(byte byAdd){
            bool bRet = false;
            m_strMsg = "Read : ";

            // One parameter byte follows: the address.
            m_abyCmdBuf[0] = 1;
            m_abyCmdBuf[1] = byAdd;

            if (m_RFReader.SendCommand("ctx256b read", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;
        }

        /// <summary>
        /// Write specified card address.\n
        /// The sequence is Write.\n
        /// Case is listed below.\n
        /// 1. Send Write Command to communicate with card.\n  
        /// </summary>
        /// <param name="byAdd"> Card address to be written.</param>
        /// <param name="byMSBData"> MSB of the value to be wrote.</param>
        /// <param name="byLSBData"> LSB of the value to be wrote.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool Write(byte byAdd, byte byMSBData, byte byLSBData){
            bool bRet = false;
            m_strMsg = "Write : ";
	
            // Three bytes follow: the address, then the MSB, then the LSB.
            m_abyCmdBuf[0] = 3;
            m_abyCmdBuf[1] = byAdd;
            m_abyCmdBuf[2] = byMSBData;
            m_abyCmdBuf[3] = byLSBData;
        
            if (m_RFReader.SendCommand("ctx256b write", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;
        }
 
        /// <summary>
        /// Erase specified card address.\n
        /// The sequence is Erase.\n
        /// Case is listed below.\n
        /// 1. Send Erase Command to communicate with card.\n  
        /// </summary>
        /// <param name="byAddr"> Card address to be erased.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool Erase(byte byAddr){
            bool bRet = false;
            m_strMsg = "Erase : ";

            // One parameter byte follows: the address.
            m_abyCmdBuf[0] = 1;
            m_abyCmdBuf[1] = byAddr;

            if (m_RFReader.SendCommand("ctx256b erase", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;
        }

        /// <summary>
        /// Desactivate card.\n
        /// The sequence is Desactivate.\n
        /// Case is listed below.\n
        /// 1. Send Desactivate Command to communicate with card.\n  
        /// </summary>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool Desactivate(){
            bool bRet = false;
            m_strMsg = "Desactivate : ";

            // Zero: this command takes no parameters.
            m_abyCmdBuf[0] = 0;
		
            if (m_RFReader.SendCommand("ctx256b desactivate", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;
        }

    }
}
