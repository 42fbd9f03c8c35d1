using System;
using System.Text;
using RFIDWrapper;

namespace QuaraLio
{
    /// <summary>
    /// Each command method here fills m_abyCmdBuf with a count of the bytes that follow at index 0,
    /// then the parameters. It sends the buffer under a command name, reads the reply into
    /// m_abyResBuf and shows that reply on the screen.
    /// </summary>
    class Classic : ISO14443
    {
        private byte[] abyWriteData;    //Data for write block operation
        private byte[] abyWriteValue;          //Value for write value block operation
        private byte[] abyDefaultKey;   //Default key for authentication of blocks

        /// <summary>
        /// Class Constructor for Classic class.
        /// </summary>
        /// <param name="clsRFReader">RFReader object.</param>
        public Classic(ref RFIDReader clsRFReader) : base(ref clsRFReader)
        {
            // Sixteen bytes, which matches the length that WriteBlock is given in flow 1. A
            // shorter array would make that copy fail.
            abyWriteData = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
            // WriteValueBlock copies these four bytes unchanged and in this order. The integer
            // amounts in DecreaseVBlock and IncreaseVBlock are converted by CopyToBytes instead.
            abyWriteValue = new byte[] {
		        0x00,
                0x00,
                0x00,
                0x24,
            };
            // LoadKey always copies exactly six bytes from this array, so it must hold at least
            // six.
            abyDefaultKey = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        }

        /// <summary>
        /// Copy 4 bytes integer to byte array.
        /// 4 bytes integer will be split into byte array.
        /// Each byte array has 8 bits.
        /// </summary>
        /// <param name="abyBuf">Destination buffer for the copy.</param>
        /// <param name="nData">Source data to be copied.</param>
        /// <param name="nIndex">Index for destination buffer.</param>
        /// <param name="nCopySize">Data size to be copied.</param>
        private void CopyToBytes(byte[] abyBuf, int nData, int nIndex, int nCopySize)
        {
            // BitConverter uses the machine's byte order. On a little-endian host, 25 gives 19 00
            // 00 00.
            byte[] abyData = BitConverter.GetBytes(nData);
            // If nCopySize is more than 4, or the destination is too short from nIndex,
            // Array.Copy throws. A size below 4 keeps only the first bytes of the host-order
            // array.
            Array.Copy(abyData, 0, abyBuf, nIndex, nCopySize);

        }

        /// <summary>
        /// Detect the card in the magnetic field of antenna.\n
        /// The sequence is REQA, Anticollision and SelectAcknowledge.\n
        /// Case is listed below.\n
        /// 1. Send REQA Command to detect the card in the magnetic field of antenna.\n
        /// 2. If the card is detected, continue the Anticollision\n
        /// 3. Do Anticollision and SelectAcknowledge to each cascade level.\n
        /// </summary>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool DetectCard(){
            // Stays false unless a cascade level ends with the SAK bit 0x04 cleared.
            bool bRet = false;
            // The same UID buffer is passed to every cascade level.
            byte[] abyUid = new byte[12];
            byte byUidSize, bySAK;
            int nloop;
	
            byUidSize = 0;    //uid size
            bySAK = 0;  //select acknowledge

            //Send REQA to detect card in the magnetic field of antenna
            if (!REQA())
                return bRet;
    
            //continue anticollision
            for(nloop = 0;nloop < 3;nloop ++){
                // Because of short-circuit evaluation, SelectGetSAK runs only after Anticollision
                // succeeds at the same level.
                if(!Anticollision((byte)(nloop + 1), ref byUidSize, abyUid) || //anticollision cascade level 1~3
                   !SelectGetSAK((byte)(nloop + 1), byUidSize, abyUid, ref bySAK)) //anticollision cascade level 1~3
                { 
                    bRet = false;
                    break;
                }
                // In ISO/IEC 14443-3, SAK bit 0x04 means the UID is not complete yet and another
                // cascade level follows.
                if((bySAK & 0x04) == 0){ //the card is completed the anticollision
                    bRet = true;
                    break;
                }
            }
    
            // In ISO/IEC 14443-4, SAK bit 0x20 marks a card that supports that protocol. This
            // block can only turn the result false; it never makes a failed detection succeed.
            if((bySAK & 0x20) != 0){ //card is type a and T=CL
                if (!RATS(1) ||  // type a and FSDI is 1, fill buffer length is 32
                    !PPSR(1, 0)) // DSI is 0, DRI is 0
                    bRet =false;
            }

            return bRet;
        }

        /// <summary>
        /// Operate Classic card through set command flow.
        /// Command flow is listed below.\n
        /// FLOW = 0\n
        /// 1. Load Key to A of block 2 (A and B area, 6 bytes Key)\n
        /// 2. Authenticate block 2 with A key\n
        /// 3. Read block 2\n
        ///\n
        /// FLOW = 1\n
        /// 1. Load Key to A of block 2 (A and B area, 6 bytes Key)\n
        /// 2. Authenticate block 2 with A key\n
        /// 3. Write block 2 (16 bytes value)\n
        ///\n
        /// FLOW = 2\n
        /// 1. Load Key to A of block 2 (A and B area, 6 bytes Key)\n
        /// 2. Authenticate block 2 with A key\n
        /// 3. Write Value Block 2 (4 bytes value)\n
        /// 4. Decrease Value Block\n
        ///\n
        /// FLOW = 3\n
        /// 1. Load Key to A of block 2 (A and B area, 6 bytes Key)\n
        /// 2. Authenticate block 2 with A key\n
        /// 3. Write Value Block 2 (4 bytes value)\n
        /// 4. Increase Value Block\n
        ///\n
        /// FLOW = 4\n
        /// 1. Load Key to A of block 2 (A and B area, 6 bytes Key)\n
        /// 2. Authenticate block 2 with A key\n
        /// 3. Write Value Block 2 (4 bytes value)\n
        /// 4. Read block 2\n
        ///\n
        /// FLOW = 5\n
        /// 1. Load Key to A of block 2 (A and B area, 6 bytes Key)\n
        /// 2. Authenticate block 2 with A key\n
        /// 3. Write Value Block 2 (4 bytes value)\n
        ///\n
        /// FLOW = 6\n
        /// 1. Load Key to A of block 2 (A and B area, 6 bytes Key)\n
        /// 2. Authenticate block 2 with A key\n
        /// 3. Write Value Block 2 (4 bytes value)\n
        /// 4. Copy value from block 2 to block 5\n
        /// 5. Read Value Block 5\n 
        /// </summary>
        /// <param name="dwCmdFlow">COMMAND_FLOW_CLASS1_READ_BLOCK ~ COMMAND_FLOW_CLASS1_READ_VALUE_BLOCK.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool ClassicCommandFlow(uint dwCmdFlow){
            // Any dwCmdFlow outside 0 to 6 returns false without sending a command.
            bool bRet = false;

            // Every flow runs detect, load key, authenticate, in that order, before touching a
            // block. The && chain stops at the first failure, so later steps never run on a card
            // that was not detected or authenticated.
            switch(dwCmdFlow){

            case 0:
                if (DetectCard() &&
                    LoadKey(2, 0x20, abyDefaultKey) &&
                    Authenticate(2, 0x20) &&
                    ReadBlock(2))
                    bRet =true;
                break;

            case 1:
                if (DetectCard() &&
                    LoadKey(2, 0x20, abyDefaultKey) &&
                    Authenticate(2, 0x20) &&
                    WriteBlock(2, 16, abyWriteData))
                    bRet =true;
                break;

            case 2:
                if (DetectCard() &&
                    LoadKey(2, 0x20, abyDefaultKey) &&
                    Authenticate(2, 0x20) && 
                    WriteValueBlock(2, abyWriteValue) &&
                    DecreaseVBlock(2, 25))
                    bRet =true;
                break;

            case 3:
                if (DetectCard() &&
                    LoadKey(2, 0x20, abyDefaultKey) &&
                    Authenticate(2, 0x20) && 
                    WriteValueBlock(2, abyWriteValue) &&
                    IncreaseVBlock(2, 25))
                    bRet =true;
                break;

            case 4:
                if (DetectCard() &&
                    LoadKey(2, 0x20, abyDefaultKey) &&
                    Authenticate(2, 0x20) && 
                    WriteValueBlock(2, abyWriteValue) &&
                    ReadValueBlock(2))
                    bRet =true;
                break;

            case 5:
                if (DetectCard() &&
                    LoadKey(2, 0x20, abyDefaultKey) &&
                    Authenticate(2, 0x20) &&
                    WriteValueBlock(2, abyWriteValue))
                    bRet =true;
                break;

            case 6:
                if (DetectCard() &&
                    LoadKey(2, 0x20, abyDefaultKey) &&
                    Authenticate(2, 0x20) &&
                    WriteValueBlock(2, abyWriteValue) &&
                    CopyValue(2, 5) &&
                    ReadValueBlock(5))
                    bRet =true;
                break;
            };
            return bRet;
        }

        /// <summary>
        /// Read specific block in the card.\n
        /// The sequence is ReadBlock.\n
        /// Case is listed below.\n
        /// 1. Send ReadBlock Command to read specific block.\n  
        /// </summary>
        /// <param name="byBlockAddress"> Read block address.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool ReadBlock(byte byBlockAddress){
            bool bRet = false;
            m_strMsg = "Read block : ";

            // One parameter byte follows: the block address.
            m_abyCmdBuf[0] = 0x01;
            m_abyCmdBuf[1] = byBlockAddress;
            if (m_RFReader.SendCommand("read block", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;

            // Index 0 of the reply holds its length, so the length byte plus that many bytes are
            // shown. The reply is shown whether or not the command succeeded.
            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;

        }

        /// <summary>
        /// Write specific block in the card.\n
        /// The sequence is WriteBlock.\n
        /// Case is listed below.\n
        /// 1. Send WriteBlock Command to write specific block.\n  
        /// </summary>
        /// <param name="byBlockAddress"> Write block address.</param>
        /// <param name="byDataLen"> Data size to be written.</param>
        /// <param name="abyData"> Data to be written.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool WriteBlock(byte byBlockAddress, byte byDataLen, byte[] abyData){
            bool bRet = false;
            m_strMsg = "Write block : ";

            // Address byte plus data: for 16 data bytes this is 17. The byte cast wraps, so a
            // byDataLen of 255 gives 0.
            m_abyCmdBuf[0] = (byte)(1 + byDataLen);
            m_abyCmdBuf[1] = byBlockAddress;
            // abyData must hold at least byDataLen bytes.
            CopyBuf(abyData, 0, m_abyCmdBuf, 2, byDataLen);
	
            if (m_RFReader.SendCommand("write block", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;

        }

        /// <summary>
        /// Load key to store key value to RFID Module.\n
        /// The sequence is LoadKey.\n
        /// Case is listed below.\n
        /// 1. Send LoadKey Command to load key.\n  
        /// </summary>
        /// <param name="byABL"> A or B area.</param>
        /// <param name="byASC"> 0~31 block, key number.</param>
        /// <param name="abyKey"> Key to be loaded.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool LoadKey(byte byABL, byte byASC, byte[] abyKey){
            bool bRet = false;
            m_strMsg = "Load Key : ";
	
            // Eight bytes follow: byABL, byASC and six key bytes. Only the first six bytes of
            // abyKey are sent.
            m_abyCmdBuf[0] = 8;
            m_abyCmdBuf[1] = byABL;
            m_abyCmdBuf[2] = byASC;
            CopyBuf(abyKey, 0, m_abyCmdBuf, 3, 6);
	
            if (m_RFReader.SendCommand("load key", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;

        }

        /// <summary>
        /// Authenticate block with keyA or keyB.\n
        /// The sequence is Authenticate.\n
        /// Case is listed below.\n
        /// 1. Send Authenticate Command to authenticate a block.\n  
        /// </summary>
        /// <param name="byABL"> A or B area.</param>
        /// <param name="byASC"> 0~31 block, key number.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool Authenticate(byte byABL, byte byASC){
            bool bRet = false;
            m_strMsg = "Authenticate : ";

            // Two bytes follow: byABL and byASC.
            m_abyCmdBuf[0] = 2;
            m_abyCmdBuf[1] = byABL;
            m_abyCmdBuf[2] = byASC;
	
            if (m_RFReader.SendCommand("auth key", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;
    
            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;

        }

        /// <summary>
        /// Login card by loaded key which has been loaded with A or B.\n
        /// The sequence is Login.\n
        /// Case is listed below.\n
        /// 1. Send Login Command to login.\n  
        /// </summary>
        /// <param name="byABL"> A or B area.</param>
        /// <param name="byASC"> 0~31 block, key number.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool Login(byte byABL, byte byASC){
            bool bRet = false;
            m_strMsg = "Login : ";

            // Same layout as Authenticate; only the command name differs.
            m_abyCmdBuf[0] = 2;
            m_abyCmdBuf[1] = byABL;
            m_abyCmdBuf[2] = byASC;
	
            if (m_RFReader.SendCommand("login", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;
    
            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;

        }

        /// <summary>
        /// Operate a value block of a specified value and save the result value in the value block.\n
        /// The sequence is DecreaseVBlock.\n
        /// Case is listed below.\n
        /// 1. Send DecreaseVBlock Command to operate a value block.\n  
        /// </summary>
        /// <param name="byABL"> A or B area.</param>
        /// <param name="nValue"> Specified value.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool DecreaseVBlock(byte byABL, int nValue){
            bool bRet = false;
            m_strMsg = "Decrease value block : ";

            // Five bytes follow: the block byte and a four-byte amount in host byte order. 25
            // becomes 19 00 00 00 on a little-endian host.
            m_abyCmdBuf[0] = 5;
            m_abyCmdBuf[1] = byABL;
            CopyToBytes(m_abyCmdBuf, nValue, 2, 4);
	
		
            if (m_RFReader.SendCommand("dec vblock", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;
    
            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;

        }

        /// <summary>
        /// Operate a value block of a specified value and save the result value in the value block.\n
        /// The sequence is IncreaseVBlock.\n
        /// Case is listed below.\n
        /// 1. Send IncreaseVBlock Command to operate a value block.\n  
        /// </summary>
        /// <param name="byABL"> A or B area.</param>
        /// <param name="nValue"> Specified value.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool IncreaseVBlock(byte byABL, int nValue){
            bool bRet = false;
            m_strMsg = "Increase value block : ";

            // Same layout as DecreaseVBlock; only the command name differs.
            m_abyCmdBuf[0] = 5;
            m_abyCmdBuf[1] = byABL;
            CopyToBytes(m_abyCmdBuf, nValue, 2, 4);
	
		
            if (m_RFReader.SendCommand("inc vblock", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;
    
            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;

        }

        /// <summary>
        /// Copy the value of a value block to another block denoted by the specified address.\n
        /// The sequence is CopyValue.\n
        /// Case is listed below.\n
        /// 1. Send CopyValue Command to copy the value of a value block to another block .\n  
        /// </summary>
        /// <param name="bySelfABL"> Source block number.</param>
        /// <param name="byDestABL"> Destination block number.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool CopyValue(byte bySelfABL, byte byDestABL){
            bool bRet = false;
            m_strMsg = "Copy value : ";

            // Two bytes follow: the source block, then the destination block.
            m_abyCmdBuf[0] = 2;
            m_abyCmdBuf[1] = bySelfABL;
            m_abyCmdBuf[2] = byDestABL;
	
            if (m_RFReader.SendCommand("copy vblock", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;
    
            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;
        }

        /// <summary>
        /// Read value block with value.\n
        /// The sequence is ReadValueBlock.\n
        /// Case is listed below.\n
        /// 1. Send ReadValueBlock Command to read a value block.\n  
        /// </summary>
        /// <param name="byABL"> Value block number.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool ReadValueBlock(byte byABL){
            bool bRet = false;
            m_strMsg = "Read value block : ";

            // One parameter byte follows: the value block number.
            m_abyCmdBuf[0] = 1;
            m_abyCmdBuf[1] = byABL;

            if (m_RFReader.SendCommand("read vblock", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;
        }

        /// <summary>
        /// Write value block with value.\n
        /// The sequence is WriteValueBlock.\n
        /// Case is listed below.\n
        /// 1. Send WriteValueBlock Command to write value into a value block.\n  
        /// </summary>
        /// <param name="byABL"> Value block number.</param>
        /// <param name="abyValue"> Value to be written.</param>
        /// <returns>
        /// true: command and response success.\n
        /// false: command or response failed.  
        /// </returns>
        public bool WriteValueBlock(byte byABL, byte[] abyValue){
            bool bRet = false;
            m_strMsg = "Write value block : ";
	
            // Five bytes follow: the block byte and the first four bytes of abyValue, unconverted.
            // abyValue must hold at least four bytes.
            m_abyCmdBuf[0] = 5;
            m_abyCmdBuf[1] = byABL;
            CopyBuf(abyValue, 0, m_abyCmdBuf, 2, 4);
	
            if (m_RFReader.SendCommand("write vblock", m_abyCmdBuf) && m_RFReader.GetData(m_abyResBuf))
                bRet =true;

            m_strMsg += BufToString(m_abyResBuf, m_abyResBuf[0] + 1);
            m_RFReader.Lcdchs(m_strMsg);
            return bRet;
        }
    }
}
