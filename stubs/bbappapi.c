/*
 * Stand-in for the handheld's RFID reader device and its native library bbappapi.dll, which
 * these machines do not have. It exports every BBRFReader_* entry point that
 * QuaraLio/RFIDWrapper.cs declares and simulates one tag of each family in the field:
 * an ISO 14443 A tag with a 7-byte UID, an ISO 14443 B tag, an ISO 15693 tag and the CTS512B and
 * CTS256B memory tags. Tag memory starts at zero when the library loads and keeps what is
 * written. No DESFire or Calypso card and no SAM is there.
 * Build: gcc -shared -fPIC -o libbbappapi.so bbappapi.c -lcrypto
 */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <stdint.h>
#include <string.h>
#include <openssl/des.h>

typedef struct { uint32_t baudrate; int8_t protocol; } CommSettings;
typedef struct { uint32_t baudrate; int8_t protocol; uint8_t stationID; } ReaderSettings;
#pragma pack(push, 1)
typedef struct { uint32_t Protocol, F, D; double Clk; uint16_t CWT, BWT; uint8_t BGT, EGT; } USIM_PPS_T;
#pragma pack(pop)

enum { ST_NOTAG = 0xFB, ST_AUTH = 0xFC, ST_PARAM = 0xFE, ST_NONE = 0xFF };
enum { TYPE_ANY = 0, TYPE_A = 97, TYPE_B = 98, TYPE_V = 100 };

/* The reader */
static int g_bCommOpen, g_bReaderOpen;
static uint32_t g_dwBaudRate, g_dwTimeout;
static uint8_t g_byProtocol, g_byStationId, g_byDebug, g_bySAMTimeout, g_byTagType;
static char g_szDebug[4096];
/* The reply of the last command: count, then the bytes; its status is ST_NONE when none waits */
static uint8_t g_abyReply[256];
static int g_nStatus = ST_NONE;

/* ISO 14443 A tag */
static const uint8_t g_abyUidA[7] = { 0x04, 0x5A, 0x3C, 0x21, 0x7E, 0x18, 0x80 };
static const uint8_t g_abyKeyA[6] = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
static uint8_t g_abyBlocks[64][16];
static uint8_t g_abyKeys[256][256][6];      /* the reader's keys, under (ABL, ASC) */
/* ISO 14443 B tag */
static const uint8_t g_abyATQB[12] = { 0x50, 0x92, 0x1A, 0x6B, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x71, 0x71 };
/* ISO 15693 tag */
static const uint8_t g_abyUidV[8] = { 0x2C, 0x4F, 0x21, 0x08, 0x00, 0x01, 0x04, 0xE0 };
static uint8_t g_abyVBlocks[32][4], g_abyVLocked[32];
static uint8_t g_byAFI, g_byDSFID, g_bAFILocked, g_bDSFIDLocked, g_bQuiet;
/* CTS512B and CTS256B tags */
static const uint8_t g_abySerial[2] = { 0x3A, 0x7C };
static uint8_t g_abyMem512[32 * 2], g_abyMem256[16 * 2];

static int Put(const void *pData, int nLen)
{
    memcpy(g_abyReply + 1 + g_abyReply[0], pData, nLen);
    g_abyReply[0] += nLen;
    return 0;
}

static int Ack(void) { return Put("", 1); }

/* The anticollision reply of a cascade level: 4 UID bytes (level 1 starts with 0x88) and BCC */
static int Cascade(uint8_t byLevel, uint8_t *aby)
{
    if (byLevel < 1 || byLevel > 3) return ST_PARAM;
    if (byLevel == 3) return ST_NOTAG;
    if (byLevel == 1) { aby[0] = 0x88; memcpy(aby + 1, g_abyUidA, 3); }
    else memcpy(aby, g_abyUidA + 3, 4);
    aby[4] = aby[0] ^ aby[1] ^ aby[2] ^ aby[3];
    return 0;
}

static uint32_t GetLE(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static void SetLE(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

static int ReadWords(const uint8_t *pMem, int nWords, uint8_t byAddr, int nCount)
{
    return byAddr + nCount > nWords ? ST_PARAM : Put(pMem + 2 * byAddr, 2 * nCount);
}

static int WriteWord(uint8_t *pMem, int nWords, uint8_t byAddr, uint8_t byMsb, uint8_t byLsb)
{
    if (byAddr >= nWords) return ST_PARAM;
    pMem[2 * byAddr] = byMsb;
    pMem[2 * byAddr + 1] = byLsb;
    return Ack();
}

/* Reader */
static int ResetField(const uint8_t *p, int n) { g_bQuiet = 0; return Ack(); }
static int SetTagType(const uint8_t *p, int n)
{
    if (p[0] != TYPE_A && p[0] != TYPE_B && p[0] != TYPE_V) return ST_PARAM;
    g_byTagType = p[0];
    return Ack();
}

/* ISO 14443 A */
static int Reqa(const uint8_t *p, int n) { return Put("\x44\x00", 2); }
static int Anticollision(const uint8_t *p, int n)
{
    uint8_t aby[5];
    int nStatus = Cascade(p[0], aby);
    return nStatus ? nStatus : Put(aby, 5);
}
static int Select(const uint8_t *p, int n)
{
    uint8_t aby[5];
    int nStatus = Cascade(p[0], aby);
    if (nStatus) return nStatus;
    if (memcmp(aby, p + 1, 5) != 0) return ST_NOTAG;
    return Put(p[0] == 1 ? "\x04" : "\x08", 1);
}
static int Rats(const uint8_t *p, int n) { return Put("\x05\x78\x80\x70\x02", 5); }
static int ReadBlock(const uint8_t *p, int n) { return p[0] > 63 ? ST_PARAM : Put(g_abyBlocks[p[0]], 16); }
static int WriteBlock(const uint8_t *p, int n)
{
    if (p[0] > 63 || n - 1 > 16) return ST_PARAM;
    memcpy(g_abyBlocks[p[0]], p + 1, n - 1);
    return Ack();
}
static int LoadKey(const uint8_t *p, int n) { memcpy(g_abyKeys[p[0]][p[1]], p + 2, 6); return Ack(); }
static int AuthKey(const uint8_t *p, int n) { return memcmp(g_abyKeys[p[0]][p[1]], g_abyKeyA, 6) ? ST_AUTH : Ack(); }
static int WriteVBlock(const uint8_t *p, int n)
{
    if (p[0] > 63) return ST_PARAM;
    memcpy(g_abyBlocks[p[0]], p + 1, 4);
    return Ack();
}
static int ReadVBlock(const uint8_t *p, int n) { return p[0] > 63 ? ST_PARAM : Put(g_abyBlocks[p[0]], 4); }
static int IncVBlock(const uint8_t *p, int n)
{
    if (p[0] > 63) return ST_PARAM;
    SetLE(g_abyBlocks[p[0]], GetLE(g_abyBlocks[p[0]]) + GetLE(p + 1));
    return Ack();
}
static int DecVBlock(const uint8_t *p, int n)
{
    if (p[0] > 63) return ST_PARAM;
    SetLE(g_abyBlocks[p[0]], GetLE(g_abyBlocks[p[0]]) - GetLE(p + 1));
    return Ack();
}
static int CopyVBlock(const uint8_t *p, int n)
{
    if (p[0] > 63 || p[1] > 63) return ST_PARAM;
    memcpy(g_abyBlocks[p[1]], g_abyBlocks[p[0]], 4);
    return Ack();
}

/* ISO 14443 B */
static int Reqb(const uint8_t *p, int n) { return Put(g_abyATQB, 12); }
static int Attrib(const uint8_t *p, int n) { return memcmp(p, g_abyATQB + 1, 4) ? ST_NOTAG : Ack(); }

/* ISO 15693: the dispatch has checked the UID of an addressed command */
static int Inventory(const uint8_t *p, int n)
{
    if (g_bQuiet) return ST_NOTAG;
    Put("\x01\x00", 2);
    Put(&g_byDSFID, 1);
    return Put(g_abyUidV, 8);
}
static int SystemInfo(const uint8_t *p, int n)
{
    Put("\x00\x0F", 2);
    Put(g_abyUidV, 8);
    Put(&g_byDSFID, 1);
    Put(&g_byAFI, 1);
    return Put("\x20\x04", 2);
}
static int GetBss(const uint8_t *p, int n)
{
    if (p[1] + p[2] > 32) return ST_PARAM;
    Put("", 1);
    return Put(g_abyVLocked + p[1], p[2]);
}
static int Quiet(const uint8_t *p, int n)
{
    if (memcmp(p, g_abyUidV, 8) != 0) return ST_NOTAG;
    g_bQuiet = 1;
    return Ack();
}
static int Ready(const uint8_t *p, int n) { g_bQuiet = 0; return Ack(); }
static int SelectV(const uint8_t *p, int n) { return memcmp(p, g_abyUidV, 8) ? ST_NOTAG : Ready(p, n); }
static int ReadMulti(const uint8_t *p, int n)
{
    if (p[2] + p[3] > 32) return ST_PARAM;
    Put("", 1);
    return Put(g_abyVBlocks[p[2]], 4 * p[3]);
}
static int WriteMulti(const uint8_t *p, int n)
{
    int i;
    if (p[2] + p[3] > 32 || n < 4 + 4 * p[3]) return ST_PARAM;
    for (i = p[2]; i < p[2] + p[3]; i++)
        if (g_abyVLocked[i]) return ST_PARAM;
    memcpy(g_abyVBlocks[p[2]], p + 4, 4 * p[3]);
    return Ack();
}
static int ReadSingle(const uint8_t *p, int n)
{
    uint8_t aby[4] = { p[0], p[1], p[2], 1 };
    return ReadMulti(aby, 4);
}
static int WriteSingle(const uint8_t *p, int n)
{
    uint8_t aby[8] = { p[0], p[1], p[2], 1, p[3], p[4], p[5], p[6] };
    return WriteMulti(aby, 8);
}
static int LockBlock(const uint8_t *p, int n)
{
    if (p[2] > 31) return ST_PARAM;
    g_abyVLocked[p[2]] = 1;
    return Ack();
}
static int WriteAFI(const uint8_t *p, int n)
{
    if (g_bAFILocked) return ST_PARAM;
    g_byAFI = p[2];
    return Ack();
}
static int WriteDSFID(const uint8_t *p, int n)
{
    if (g_bDSFIDLocked) return ST_PARAM;
    g_byDSFID = p[2];
    return Ack();
}
static int LockAFI(const uint8_t *p, int n) { g_bAFILocked = 1; return Ack(); }
static int LockDSFID(const uint8_t *p, int n) { g_bDSFIDLocked = 1; return Ack(); }

/* CTS512B and CTS256B */
static int Reqt(const uint8_t *p, int n) { return Put("\x1F\x02", 2); }
static int Identify(const uint8_t *p, int n) { return Put(g_abySerial, 2); }
static int SelectCtx(const uint8_t *p, int n) { return memcmp(p, g_abySerial, 2) ? ST_NOTAG : Put(g_abySerial, 2); }
static int Read512(const uint8_t *p, int n) { return ReadWords(g_abyMem512, 32, p[0], 1); }
static int Write512(const uint8_t *p, int n) { return WriteWord(g_abyMem512, 32, p[0], p[1], p[2]); }
static int MultiRead512(const uint8_t *p, int n) { return ReadWords(g_abyMem512, 32, p[0], 4); }
static int Read256(const uint8_t *p, int n) { return ReadWords(g_abyMem256, 16, p[0], 1); }
static int Write256(const uint8_t *p, int n) { return WriteWord(g_abyMem256, 16, p[0], p[1], p[2]); }
static int Erase256(const uint8_t *p, int n) { return WriteWord(g_abyMem256, 16, p[0], 0, 0); }
static int AckOnly(const uint8_t *p, int n) { return Ack(); }

/* byMode: the first parameter is a mode byte, and mode 0x00 carries the UID after the others */
static const struct
{
    const char *szName;
    uint8_t byTagType, byMode, byMinCount;
    int (*pfnRun)(const uint8_t *p, int n);
} g_aCommands[] = {
    { "reset field", TYPE_ANY, 0, 0, ResetField },
    { "set tagtype", TYPE_ANY, 0, 1, SetTagType },
    { "reqa", TYPE_A, 0, 0, Reqa },
    { "anticollision", TYPE_A, 0, 1, Anticollision },
    { "select", TYPE_A, 0, 6, Select },
    { "rats", TYPE_A, 0, 1, Rats },
    { "ppsr", TYPE_A, 0, 2, AckOnly },
    { "read block", TYPE_A, 0, 1, ReadBlock },
    { "write block", TYPE_A, 0, 1, WriteBlock },
    { "load key", TYPE_A, 0, 8, LoadKey },
    { "auth key", TYPE_A, 0, 2, AuthKey },
    { "login", TYPE_A, 0, 2, AuthKey },
    { "write vblock", TYPE_A, 0, 5, WriteVBlock },
    { "read vblock", TYPE_A, 0, 1, ReadVBlock },
    { "inc vblock", TYPE_A, 0, 5, IncVBlock },
    { "dec vblock", TYPE_A, 0, 5, DecVBlock },
    { "copy vblock", TYPE_A, 0, 2, CopyVBlock },
    { "reqb", TYPE_B, 0, 0, Reqb },
    { "attrib", TYPE_B, 0, 4, Attrib },
    { "changedata mode", TYPE_V, 0, 1, AckOnly },
    { "inventory", TYPE_V, 0, 4, Inventory },
    { "getsystem info", TYPE_V, 1, 1, SystemInfo },
    { "get bss", TYPE_V, 1, 3, GetBss },
    { "quiet request", TYPE_V, 0, 8, Quiet },
    { "ready request", TYPE_V, 1, 1, Ready },
    { "select request", TYPE_V, 0, 8, SelectV },
    { "readsingle block", TYPE_V, 1, 3, ReadSingle },
    { "writesingle block", TYPE_V, 1, 7, WriteSingle },
    { "readmulti block", TYPE_V, 1, 4, ReadMulti },
    { "writemulti block", TYPE_V, 1, 4, WriteMulti },
    { "lock block", TYPE_V, 1, 3, LockBlock },
    { "write afi", TYPE_V, 1, 3, WriteAFI },
    { "write dsfid", TYPE_V, 1, 3, WriteDSFID },
    { "lock afi", TYPE_V, 1, 2, LockAFI },
    { "lock dsfid", TYPE_V, 1, 2, LockDSFID },
    { "ctx reqt", TYPE_ANY, 0, 0, Reqt },
    { "ctx identify", TYPE_ANY, 0, 0, Identify },
    { "ctx select", TYPE_ANY, 0, 2, SelectCtx },
    { "ctx selectall", TYPE_ANY, 0, 0, AckOnly },
    { "ctx read", TYPE_ANY, 0, 1, Read512 },
    { "ctx write", TYPE_ANY, 0, 3, Write512 },
    { "ctx update", TYPE_ANY, 0, 3, Write512 },
    { "ctx multiread", TYPE_ANY, 0, 1, MultiRead512 },
    { "ctx deactivate", TYPE_ANY, 0, 0, AckOnly },
    { "ctx256b ready", TYPE_ANY, 0, 0, AckOnly },
    { "ctx256b desactivate", TYPE_ANY, 0, 0, AckOnly },
    { "ctx256b read", TYPE_ANY, 0, 1, Read256 },
    { "ctx256b write", TYPE_ANY, 0, 3, Write256 },
    { "ctx256b erase", TYPE_ANY, 0, 1, Erase256 },
};

uint32_t BBRFReader_SendCommand(const char *szReaderCmd, const uint8_t *abyData)
{
    const uint8_t *p = abyData + 1;
    int n = abyData[0], i = 0, nCount = sizeof g_aCommands / sizeof g_aCommands[0];

    while (i < nCount && strcmp(szReaderCmd, g_aCommands[i].szName) != 0) i++;
    if (!g_bCommOpen || !g_bReaderOpen || i == nCount) return 0;

    if (g_byDebug && strlen(g_szDebug) + strlen(szReaderCmd) + 2 < sizeof g_szDebug)
        strcat(strcat(g_szDebug, szReaderCmd), "\n");

    g_abyReply[0] = 0;
    if (g_aCommands[i].byTagType != TYPE_ANY && g_aCommands[i].byTagType != g_byTagType)
        g_nStatus = ST_NOTAG;
    else if (n < g_aCommands[i].byMinCount + (g_aCommands[i].byMode && p[0] == 0 ? 8 : 0))
        g_nStatus = ST_PARAM;
    else if (g_aCommands[i].byMode && p[0] == 0 && memcmp(p + n - 8, g_abyUidV, 8) != 0)
        g_nStatus = ST_NOTAG;
    else
        g_nStatus = g_aCommands[i].pfnRun(p, n);

    if (g_nStatus != 0)
    {
        g_abyReply[0] = 1;
        g_abyReply[1] = g_nStatus;
    }
    return 1;
}

uint32_t BBRFReader_GetData(uint8_t *abyResultBuf)
{
    int nStatus = g_nStatus;

    if (nStatus == ST_NONE)
    {
        abyResultBuf[0] = 0;
        return ST_NONE;
    }
    memcpy(abyResultBuf, g_abyReply, g_abyReply[0] + 1);
    g_nStatus = ST_NONE;
    return nStatus;
}

uint32_t BBRFReader_GetDataTimeout(uint8_t *abyResultBuf, uint32_t dwTimeout) { return BBRFReader_GetData(abyResultBuf); }

uint32_t BBRFReader_SendCommandGetData(const char *szReaderCmd, const uint8_t *abyData, uint8_t *abyResultBuf)
{
    BBRFReader_SendCommand(szReaderCmd, abyData);
    return BBRFReader_GetData(abyResultBuf);
}

uint32_t BBRFReader_SendCommandGetDataTimeout(const char *szReaderCmd, const uint8_t *abyData, uint8_t *abyResultBuf, int nTimeout)
{
    return BBRFReader_SendCommandGetData(szReaderCmd, abyData, abyResultBuf);
}

int8_t BBRFReader_OpenComm(const char *szCommDevice, uint8_t byAutoDetect, CommSettings *pCommsetting)
{
    if (szCommDevice == NULL || szCommDevice[0] == 0) return 0;
    g_dwBaudRate = pCommsetting->baudrate;
    g_byProtocol = pCommsetting->protocol;
    g_bCommOpen = 1;
    return 1;
}

void BBRFReader_CloseComm(void) { g_bCommOpen = 0; }

uint32_t BBRFReader_OpenReader(uint8_t byId, int16_t sReaderType)
{
    if (!g_bCommOpen) return 1;
    g_byStationId = byId;
    g_bReaderOpen = 1;
    return 0;
}

uint32_t BBRFReader_CloseReader(void) { g_bReaderOpen = 0; return 0; }
uint32_t BBRFReader_ResetReader(void) { return 0; }
void BBRFReader_EmptyCommRcvBuffer(void) { g_nStatus = ST_NONE; }
int8_t BBRFReader_GetResumeState(void) { return g_bCommOpen; }
void BBRFReader_SetCommBaudrate(uint32_t dwBaudRate) { g_dwBaudRate = dwBaudRate; }
uint32_t BBRFReader_GetCommBaudrate(void) { return g_dwBaudRate; }
void BBRFReader_SetCommProtocol(uint8_t byProtocol) { g_byProtocol = byProtocol; }
uint32_t BBRFReader_GetCommProtocol(void) { return g_byProtocol; }
void BBRFReader_SetCommTimeout(uint32_t dwTimeout) { g_dwTimeout = dwTimeout; }
uint32_t BBRFReader_GetCommTimeout(void) { return g_dwTimeout; }
void BBRFReader_SetDebugOutputState(uint8_t byActive) { g_byDebug = byActive; }
int8_t BBRFReader_GetDebugOutputState(void) { return g_byDebug; }
void BBRFReader_SetDESFireSAMTimeout(uint8_t byTimeout) { g_bySAMTimeout = byTimeout; }
int8_t BBRFReader_GetDESFireSAMTimeout(void) { return g_bySAMTimeout; }

void BBRFReader_GetReaderConfigA(ReaderSettings *pSet)
{
    pSet->baudrate = g_dwBaudRate;
    pSet->protocol = g_byProtocol;
    pSet->stationID = g_byStationId;
}

char *BBRFReader_GetReaderType(char *szDeviceVersion)
{
    return strcpy(szDeviceVersion, "bbappapi stand-in");
}

char *BBRFReader_GetDebugOutput(char *abyBuffer)
{
    if (g_byDebug)
    {
        strcpy(abyBuffer, g_szDebug);
        g_szDebug[0] = 0;
    }
    return abyBuffer;
}

static uint8_t *Des(const uint8_t *abyKey, const uint8_t *abyData, int nLength, uint8_t *abyBuffer, int nEncrypt)
{
    DES_cblock key;
    DES_key_schedule schedule;
    int i;

    memcpy(key, abyKey, 8);
    DES_set_key_unchecked(&key, &schedule);
    for (i = 0; i + 8 <= nLength; i += 8)
        DES_ecb_encrypt((const_DES_cblock *)(abyData + i), (DES_cblock *)(abyBuffer + i), &schedule, nEncrypt);
    return abyBuffer;
}

uint8_t *BBRFReader_DESEncrypt(uint8_t byOptions, const uint8_t *abyKey, const uint8_t *abyData, int nLength, uint8_t *abyBuffer)
{
    return Des(abyKey, abyData, nLength, abyBuffer, DES_ENCRYPT);
}

uint8_t *BBRFReader_DESDecrypt(uint8_t byOptions, const uint8_t *abyKey, const uint8_t *abyData, int nLength, uint8_t *abyBuffer)
{
    return Des(abyKey, abyData, nLength, abyBuffer, DES_DECRYPT);
}

/* No DESFire or Calypso card is in the field, and no SAM is in the slot */
static uint32_t NoCard(uint8_t *abyResultBuf)
{
    abyResultBuf[0] = 1;
    abyResultBuf[1] = ST_NOTAG;
    return ST_NOTAG;
}

uint32_t BBRFReader_DESFire(uint8_t byCommand, const uint8_t *abyData, uint8_t *abyResultBuf) { return NoCard(abyResultBuf); }
uint32_t BBRFReader_Calypso(uint8_t byCommand, const uint8_t *abyData, uint8_t *abyResultBuf) { return NoCard(abyResultBuf); }
uint32_t BBRFReader_OpenSAMCommA(uint8_t bySAMOnOff, USIM_PPS_T *pEnvSet, const uint8_t *pbyPPS, uint8_t *pbyResultBuf) { return ST_NOTAG; }
uint32_t BBRFReader_WarmResetSAMComm(uint8_t *pbyResultBuf) { return ST_NOTAG; }
int BBRFReader_SendSAMCommand(const uint8_t *pbyInputData) { return 0; }
int BBRFReader_GetSAMData(uint8_t *pbyResultBuf) { return 0; }
int BBRFReader_GetSAMDataTimeout(uint8_t *pbyResultBuf, uint32_t dwTimeout) { return 0; }
int BBRFReader_GetICStatus(int bIsSAM, uint8_t *pbyResponBuf) { return 0; }
