/*
 * Exposes a native reader library to .NET code through platform invoke. Each private static extern
 * declaration binds one exported function by its exact entry point name, and each public method
 * forwards its arguments unchanged and returns the native result as is. The class has no fields,
 * so any state lives in the native library and is shared by every instance of this class. Results
 * come back through caller-supplied byte arrays or ref structs that the native code fills. The two
 * enums give the command codes, and the structs mirror native layouts.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace QuaraLio
{
    /// <summary>
    /// Members take implicit values from 0 upward in declaration order, so rcGetVersion is 0 and
    /// rcCopyValue is 37. Inserting or reordering a member renumbers every member after it.
    /// </summary>
    public enum ReaderCmd : int
    {
        rcGetVersion, rcIsoReqa, rcIsoReqb, rcSelect, rcResetReader, rcResetField,
        rcSetTagType, rcMultiList, rcReadBlock, rcWriteBlock, rcReadRegister, rcWriteRegister,
        rcRATS, rcDeSelect, rcWriteUserport, rcPPSR, rcDESFireSelect, rcAPDU, rcHalt,
        rcSel1, rcSel2, rcSel3, rcSlotMarker, rcCopyBlock, rcAttrib, rcDecreaseBlock,
        rcIncreaseBlock, rcTransfer, rcRestore, rcLogin, rcHighSpeed, rcAntennaOn,
        rcAntennaOff, rcAuthenticate, rcLoadKey, rcReadValue, rcWriteValue, rcCopyValue,
    };
    /// <summary>
    /// Members from cSAMOnOff to cSetFileSettings count up from 0 to 32 (0x20). An explicit value
    /// restarts the count, so reordering members changes the codes sent for every later member.
    /// </summary>
    public enum DESFireCmd : int
    {
        cSAMOnOff, cAuthenticate, cChangeKeySettings, cGetKeySettings, cChangeKey, cGetKeyVersion,
        cCreateApplication, cDeleteApplication, cGetApplicationIDs, cSelectApplication,
        cFormatPICC, cGetVersion, cGetFileIDs, cGetFileSettings, cChangeFileSettings,
        cCreateStandardDataFile, cCreateBackupDataFile, cCreateValueFile,
        cCreateLinearRecordFile, cCreateCyclicRecordFile, cDeleteFile, cReadData, cReadRecords,
        cWriteData, cWriteRecords, cGetValue, cCredit, cDebit, cLimitedCredit,
        cClearRecordFile, cCommitTransaction, cAbortTransaction, cSetFileSettings
        , cDisableCrypto = 0x30, cChangeKeyEntry, cGetKeyEntry, cChangeKUCEntry, cGetKUCEntry,
        cChangeKeyPICC, cGetVersionSAM, cAuthenticateHost, cSelectApplicationSAM,
        cDumpSessionKey, cLoadInitVector, cAuthenticatePICC1, cAuthenticatePICC2,
        /// <summary>
        /// Pinning this member to 66 skips 65, so inserting a member before it does not move it.
        /// </summary>
        cVerifyMAC, cGenerateMAC, cDecipherData, cEncipherData, cSetLogicalChannel = 66
    };

    /// <summary>
    /// Fields sit at fixed byte offsets with no padding between them, so the double starts at
    /// offset 12 rather than at an 8-byte boundary. Changing a field's type or offset shifts where
    /// the native side reads each later value.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct USIM_PPS_T
    {
        [FieldOffset(0)] public uint Protocol;
        [FieldOffset(4)] public uint F;
        [FieldOffset(8)] public uint D;
        /// <summary>
        /// Clk spans offsets 12 to 19, which is why CWT starts at 20.
        /// </summary>
        [FieldOffset(12)] public double Clk;
        [FieldOffset(20)] public ushort CWT;            /* Character Waiting Time (Clock cycles) */
        [FieldOffset(22)] public ushort BWT;            /* Block Waiting Time (etu)  */
        [FieldOffset(24)] public byte BGT;            /* Block Guard Time (etu)  */
        /// <summary>
        /// EGT at offset 25 is the last field, so the fields cover 26 bytes.
        /// </summary>
        [FieldOffset(25)] public byte EGT;
    };

    /// <summary>
    /// No layout attribute is given, so the default sequential layout applies and the field order
    /// must match the native struct.
    /// </summary>
    public struct CommSettings
    {
        public uint baudrate;
        public SByte protocol;
    }

    /// <summary>
    /// ReaderSettings extends CommSettings with stationID after protocol. GetReaderConfig fills it
    /// through a ref.
    /// </summary>
    public struct ReaderSettings
    {
        public uint baudrate;
        public SByte protocol;
        public byte stationID;
    }

    /// <summary>
    /// Native calls are forwarded one to one, with no checks on arguments or results and no locking
    /// between calls.
    /// </summary>
    public class BBRFReader
    {
        /// <summary>
        /// No CharSet or CallingConvention is given, so the defaults apply. The string path is
        /// marshalled as ANSI, and the platform default calling convention is used.
        /// </summary>
        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_OpenComm")]
        static private extern sbyte BBRFReader_OpenComm(string strCommDevice, byte byAutoDetect, ref CommSettings pCommsetting);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_CloseComm")]
        static private extern void BBRFReader_CloseComm();

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_OpenReader")]
        static private extern uint BBRFReader_OpenReader(byte byId, short sReaderType);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_CloseReader")]
        static private extern uint BBRFReader_CloseReader();

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_EmptyCommRcvBuffer")]
        static private extern void BBRFReader_EmptyCommRcvBuffer();

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetResumeState")]
        static private extern SByte BBRFReader_GetResumeState();

        /// <summary>
        /// EntryPoint binds the exported name, so the C# name may differ. Here it differs in case:
        /// SetCommBaudRate against the export SetCommBaudrate.
        /// </summary>
        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_SetCommBaudrate")]
        static private extern void BBRFReader_SetCommBaudRate(uint dwBaudRate);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetCommBaudrate")]
        static private extern uint BBRFReader_GetCommBaudRate();

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetCommProtocol")]
        static private extern uint BBRFReader_GetCommProtocol();

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_SetCommProtocol")]
        static private extern void BBRFReader_SetCommProtocol(byte byProtocol);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_SetCommTimeout")]
        static private extern void BBRFReader_SetCommTimeout(uint dwTimeout);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetCommTimeout")]
        static private extern uint BBRFReader_GetCommTimeout();

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetReaderConfigA")]
        static private extern void BBRFReader_GetReaderConfigA(ref ReaderSettings tSet);

        /// <summary>
        /// Declared to return IntPtr, but the wrapper never reads that value.
        /// </summary>
        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetReaderType")]
        static private extern IntPtr BBRFReader_GetReaderType(byte[] szDeviceVersion);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetDebugOutputState")]
        static private extern SByte BBRFReader_GetDebugOutputState();

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_SetDebugOutputState")]
        static private extern void BBRFReader_SetDebugOutputState(byte byActive);

        /// <summary>
        /// The byte array is pinned for the call, so bytes the native side writes into it stay
        /// visible to the caller afterwards.
        /// </summary>
        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetDebugOutput")]
        static private extern IntPtr BBRFReader_GetDebugOutput(byte[] abyBuffer);

        /// <summary>
        /// No buffer length is passed, so the native side relies on each array being large enough
        /// for what it reads or writes.
        /// </summary>
        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_SendCommand")]
        static private extern uint BBRFReader_SendCommand(byte[] szReaderCmd, byte[] abyData);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_SendCommandGetData")]
        static private extern uint BBRFReader_SendCommandGetData(byte[] szReaderCmd, byte[] abyData, byte[] abyResultBuf);

        /// <summary>
        /// The timeout here is a signed int, while GetDataTimeout takes a uint. A negative value
        /// passes through unchanged.
        /// </summary>
        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_SendCommandGetDataTimeout")]
        static private extern uint BBRFReader_SendCommandGetDataTimeout(byte[] szReaderCmd, byte[] abyData, byte[] abyResultBuf, int nTimeout);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetData")]
        static private extern uint BBRFReader_GetData(byte[] abyResultBuf);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetDataTimeout")]
        static private extern uint BBRFReader_GetDataTimeout(byte[] abyResultBuf, uint dwTimeout);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_DESFire")]
        static private extern uint BBRFReader_DESFire(byte byCommand, byte[] abyData, byte[] abyResultBuf);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetDESFireSAMTimeout")]
        static private extern SByte BBRFReader_GetDESFireSAMTimeout();

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_SetDESFireSAMTimeout")]
        static private extern void BBRFReader_SetDESFireSAMTimeout(byte byTimeout);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_DESEncrypt")]
        static private extern IntPtr BBRFReader_DESEncrypt(byte byOptions, byte[] abyKey, byte[] abyData, int nLength, byte[] abyBuffer);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_DESDecrypt")]
        static private extern IntPtr BBRFReader_DESDecrypt(byte byOptions, byte[] abyKey, byte[] abyData, int nLength, byte[] abyBuffer);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_ResetReader")]
        static private extern uint BBRFReader_ResetReader();

        /// <summary>
        /// A bool return marshals by default as a 4-byte Win32 BOOL, so any nonzero native result
        /// reads as true.
        /// </summary>
        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_SendSAMCommand")]
        static private extern bool BBRFReader_SendSAMCommand(byte[] pbyInputData);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetSAMData")]
        static private extern bool BBRFReader_GetSAMData(byte[] pbyResultBuf);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetSAMDataTimeout")]
        static private extern bool BBRFReader_GetSAMDataTimeout(byte[] pbyResultBuf, uint dwTimeout);

        /// <summary>
        /// bIsSAM is also marshalled as a 4-byte BOOL, with 1 for true and 0 for false.
        /// </summary>
        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_GetICStatus")]
        static private extern bool BBRFReader_GetICStatus(bool bIsSAM, byte[] pbyResponBuf);

        /// <summary>
        /// The struct is passed by reference, so the native side reads and may update the caller's
        /// USIM_PPS_T in its explicit layout.
        /// </summary>
        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_OpenSAMCommA")]
        static private extern uint BBRFReader_OpenSAMCommA(byte bySAMOnOff, ref USIM_PPS_T tEnvSet, byte[] pbyPPS, byte[] pbyResultBuf);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_Calypso")]
        static private extern uint BBRFReader_Calypso(byte byCommand, byte[] abyData, byte[] abyResultBuf);

        [DllImport("bbappapi.dll", EntryPoint = "BBRFReader_WarmResetSAMComm")]
        static private extern uint BBRFReader_WarmResetSAMComm(byte[] pbyResultBuf);

        /// <summary>
        /// commsetting is a by-value copy, so anything the native side writes through the ref goes
        /// into this local copy and is not returned to the caller.
        /// </summary>
        public SByte OpenComm(string strCommDevice, byte byAutoDetect, CommSettings commsetting)
        {
            return BBRFReader_OpenComm(strCommDevice, byAutoDetect, ref commsetting);
        }

        public void CloseComm()
        {
            BBRFReader_CloseComm();
        }

        /// <summary>
        /// Int16 and short are the same type, so sReaderType passes straight through.
        /// </summary>
        public uint OpenReader(byte byId, Int16 sReaderType)
        {
            return BBRFReader_OpenReader(byId, sReaderType);
        }

        public uint CloseReader()
        {
            return BBRFReader_CloseReader();
        }

        public void EmptyCommRcvBuffer()
        {
            BBRFReader_EmptyCommRcvBuffer();
        }

        public SByte GetResumeState()
        {
            return BBRFReader_GetResumeState();
        }

        public void SetCommBaudRate(uint dwBaudRate)
        {
            BBRFReader_SetCommBaudRate(dwBaudRate);
        }

        public uint GetCommBaudRate()
        {
            return BBRFReader_GetCommBaudRate();
        }

        public uint GetCommProtocol()
        {
            return BBRFReader_GetCommProtocol();
        }

        public void SetCommProtocol(byte byProtocol)
        {
            BBRFReader_SetCommProtocol(byProtocol);
        }

        public void SetCommTimeout(uint dwTimeout)
        {
            BBRFReader_SetCommTimeout(dwTimeout);
        }

        public uint GetCommTimeout()
        {
            return BBRFReader_GetCommTimeout();
        }

        /// <summary>
        /// ref carries the values the native side fills back into the caller's ReaderSettings.
        /// </summary>
        public void GetReaderConfig(ref ReaderSettings tSet)
        {
            BBRFReader_GetReaderConfigA(ref tSet);
        }

        /// <summary>
        /// The returned pointer is dropped, so the caller reads the result only from
        /// szDeviceVersion.
        /// </summary>
        public void GetReaderType(byte[] szDeviceVersion)
        {
            BBRFReader_GetReaderType(szDeviceVersion);
        }

        public SByte GetDebugOutputState()
        {
            return BBRFReader_GetDebugOutputState();
        }

        public void SetDebugOutputState(byte byActive)
        {
            BBRFReader_SetDebugOutputState(byActive);
        }

        /// <summary>
        /// Only abyBuffer carries the output. The pointer from the native call is discarded.
        /// </summary>
        public void GetDebugOutput(byte[] abyBuffer)
        {
            BBRFReader_GetDebugOutput(abyBuffer);
        }

        public uint SendCommand(byte[] szReaderCmd, byte[] abyData)
        {
            return BBRFReader_SendCommand(szReaderCmd, abyData);
        }

        public uint SendCommandGetData(byte[] szReaderCmd, byte[] abyData, byte[] abyResultBuf)
        {
            return BBRFReader_SendCommandGetData(szReaderCmd, abyData, abyResultBuf);
        }

        /// <summary>
        /// nTimeout stays an int here, unlike GetDataTimeout's uint dwTimeout.
        /// </summary>
        public uint SendCommandGetDataTimeout(byte[] szReaderCmd, byte[] abyData, byte[] abyResultBuf, int nTimeout)
        {
            return BBRFReader_SendCommandGetDataTimeout(szReaderCmd, abyData, abyResultBuf, nTimeout);
        }

        public uint GetData(byte[] abyResult)
        {
            return BBRFReader_GetData(abyResult);
        }

        public uint GetDataTimeout(byte[] abyResultBuf, uint dwTimeout)
        {
            return BBRFReader_GetDataTimeout(abyResultBuf, dwTimeout);
        }

        /// <summary>
        /// byCommand is a byte, so a DESFireCmd value must be cast. Every defined value, up to 66,
        /// fits.
        /// </summary>
        public uint DESFire(byte byCommand, byte[] abyData, byte[] abyResultBuf)
        {
            return BBRFReader_DESFire(byCommand, abyData, abyResultBuf);
        }

        public SByte GetDESFireSAMTimeout()
        {
            return BBRFReader_GetDESFireSAMTimeout();
        }

        public void SetDESFireSAMTimeout(byte byTimeout)
        {
            BBRFReader_SetDESFireSAMTimeout(byTimeout);
        }

        /// <summary>
        /// The returned pointer is dropped, so the result is read only from abyBuffer.
        /// nLength tells the native side how many bytes of abyData to process. abyBuffer must be at
        /// least that large.
        /// </summary>
        public void DESEncrypt(byte byOptions, byte[] abyKey, byte[] abyData, int nLength, byte[] abyBuffer)
        {
            BBRFReader_DESEncrypt(byOptions, abyKey, abyData, nLength, abyBuffer);
        }

        /// <summary>
        /// Follows the same buffer rule as DESEncrypt, with nLength bytes of abyData processed into
        /// abyBuffer.
        /// </summary>
        public void DESDecrypt(byte byOptions, byte[] abyKey, byte[] abyData, int nLength, byte[] abyBuffer)
        {
            BBRFReader_DESDecrypt(byOptions, abyKey, abyData, nLength, abyBuffer);
        }

        public uint ResetReader()
        {
            return BBRFReader_ResetReader();
        }

        /// <summary>
        /// The true or false comes straight from the native BOOL. No failure detail is exposed
        /// here.
        /// </summary>
        public bool SendSAMCommand(byte[] pbyInputData)
        {
            return BBRFReader_SendSAMCommand(pbyInputData);
        }

        public bool GetSAMData(byte[] pbyResultBuf)
        {
            return BBRFReader_GetSAMData(pbyResultBuf);
        }

        public bool GetICStatus(bool bIsSAM, byte[] pbyResponBuf)
        {
            return BBRFReader_GetICStatus(bIsSAM, pbyResponBuf);
        }

        /// <summary>
        /// tEnvSet is passed on by reference, so any update the native side makes reaches the
        /// caller's struct.
        /// </summary>
        public uint OpenSAMComm(byte bySAMOnOff, ref USIM_PPS_T tEnvSet, byte[] pbyPPS, byte[] pbyResultBuf)
        {
            return BBRFReader_OpenSAMCommA(bySAMOnOff, ref tEnvSet, pbyPPS, pbyResultBuf);
        }

        public bool GetSAMDataTimeout(byte[] pbyResultBuf, uint dwTimeout)
        {
            return BBRFReader_GetSAMDataTimeout(pbyResultBuf, dwTimeout);
        }

        /// <summary>
        /// Takes a raw byte command like DESFire. No enum is defined for its codes.
        /// </summary>
        public uint Calypso(byte byCommand, byte[] abyData, byte[] abyResultBuf)
        {
            return BBRFReader_Calypso(byCommand, abyData, abyResultBuf);
        }

        /// <summary>
        /// The reply is written into pbyResultBuf. The uint result is returned unchanged.
        /// </summary>
        public uint WarmResetSAMComm(byte[] pbyResultBuf)
        {
            return BBRFReader_WarmResetSAMComm(pbyResultBuf);
        }
    }
}
