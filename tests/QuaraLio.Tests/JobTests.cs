/*
 * Each test drives the program's window through Board the way a user would: it picks a card family
 * and a command in the two combo boxes, presses Execute, and checks the board text. That text is
 * made of the hex replies formatted by BufToString, each as a count byte followed by the reply
 * bytes. Board.Sent reads the command names the device has recorded, which shows how far a flow
 * got. Within a test, later steps depend on what earlier steps left in the device, such as written
 * blocks or the tag type, so the order of the steps matters.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace QuaraLio.Tests
{
    /// <summary>
    /// One test a job of the program, in the order of the jobs list.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Start_ShowsTheMainWindow()
        {
            // Set inside the callback, which runs on the message loop, and read only after
            // RunProgram returns.
            string strControls = null;

            Board.RunProgram(form =>
            {
                // Ordering by name makes the string independent of the order in which the form
                // adds its controls. The combo boxes and the board start with empty text.
                strControls = string.Join("|", form.Controls.Cast<Control>().OrderBy(c => c.Name).Select(c => c.Name + "=" + c.Text));
                // The callback has to close the window itself, otherwise Program.Main never
                // returns and RunProgram blocks.
                Board.Click(form, "m_btnExit");
            });

            Assert.Equal("m_btnClose=Close|m_btnExecute=Execute|m_btnExit=Exit|m_btnOpen=Open|m_cmbCardlist=|m_cmbCommandlist=|m_tbxBoard=", strControls);
        }

        [Fact]
        public void Open_OpensCommAndReaderAndFillsTheCardList()
        {
            using (QuaraLio form = Board.Open())
            {
                // GetReaderConfig reports the settings the device kept from the OpenComm and
                // OpenReader calls that the Open button made.
                ReaderSettings tSet = new ReaderSettings();
                new BBRFReader().GetReaderConfig(ref tSet);

                Assert.Equal("Open ... success\r\n", Board.Text(form));
                // The eight entries include index 0, which the next test shows to be a prompt
                // rather than a card family.
                Assert.Equal(8, Board.Combo(form, "m_cmbCardlist").Items.Count);
                Assert.False(form.Controls["m_btnOpen"].Enabled);
                Assert.Equal(9600u, tSet.baudrate);
                Assert.Equal(1, tSet.protocol);
                Assert.Equal(1, tSet.stationID);
            }
        }

        [Fact]
        public void PickCardFamily_FillsItsCommandsAndHeader()
        {
            using (QuaraLio form = Board.Open())
            {
                ComboBox cmbCards = Board.Combo(form, "m_cmbCardlist");
                ComboBox cmbCommands = Board.Combo(form, "m_cmbCommandlist");

                // Picking a family writes its header to the board and fills its command list with
                // the first command selected.
                cmbCards.SelectedIndex = 3;
                Assert.Equal("ISO 15693A Command\r\n", Board.Text(form));
                Assert.Equal(7, cmbCommands.Items.Count);
                Assert.Equal(0, cmbCommands.SelectedIndex);

                // Going back to the prompt entry clears the command list and puts the prompt on
                // the board.
                cmbCards.SelectedIndex = 0;
                Assert.Equal("Command Select... \r\n\r\n", Board.Text(form));
                Assert.Empty(cmbCommands.Items);
            }
        }

        [Fact]
        public void ISO14443A_SelectsTheCardThroughTwoCascadeLevels()
        {
            using (QuaraLio form = Board.Open())
            {
                // The ISO 15693 entry leaves tag type 100 set; Execute sets 97 again for entry 1.
                Board.Execute(form, 3, 0);
                // Discards the names recorded by the first Execute, so the next Sent returns only
                // what entry 1 sent.
                Board.Sent();
                string strBoard = Board.Execute(form, 1, 0);

                // Every Execute sends reset field and set tagtype before the flow. Two
                // anticollision and select pairs mean that cascade level 1 did not finish the UID.
                Assert.Equal("reset field\nset tagtype\nreqa\nanticollision\nselect\nanticollision\nselect\n", Board.Sent());
                Assert.Contains("REQA : 0x2 0x44 0x0", strBoard);
                Assert.Contains("Anticollision : 0x5 0x88 ", strBoard);
                // SAK 0x04 has bit 0x04 set, so the loop in ISO14443.CommandFlow goes on to level
                // 2.
                Assert.Contains("Select : 0x1 0x4 \r\n\r\nAnticollision : 0x5 ", strBoard);
                // SAK 0x08 gives 0x08 & 0x04 = 0, so the UID is complete and the flow returns true
                // after level 2.
                Assert.EndsWith("Select : 0x1 0x8 \r\n\r\n", strBoard);
            }
        }

        [Fact]
        public void ISO14443B_AttribsWithThePupiOfTheAtqb()
        {
            using (QuaraLio form = Board.Open())
            {
                string strBoard = Board.Execute(form, 2, 0);

                // Count 0x0c means 12 reply bytes. The PUPI bytes that follow 0x50 are the ones
                // ATTRIB sends back.
                Assert.StartsWith("REQB : 0xc 0x50 ", strBoard);
                Assert.EndsWith("ATTRIB : 0x1 0x0 \r\n\r\n", strBoard);
            }
        }

        [Fact]
        public void ISO15693_RunsItsSevenFlows()
        {
            // These are the eight UID bytes of the inventory reply, which several flows quote
            // again in their later replies.
            string strUid = "0x2c 0x4f 0x21 0x8 0x0 0x1 0x4 0xe0 ";
            string[] astrLast = {
                "Inventory request : 0xb 0x1 0x0 0x0 " + strUid,
                "Get system info request : 0xe 0x0 0xf " + strUid + "0x0 0x0 0x20 0x4 ",
                "Get multi block secure status request : 0x1d" + string.Concat(Enumerable.Repeat(" 0x0", 29)) + " ",
                "Stay quiet request : 0x1 0x0 \r\n\r\nReset to ready request : 0x1 0x0 ",
                "Write single block : 0x1 0x0 \r\n\r\nRead single block : 0x5 0x0 0x11 0x22 0x33 0x44 ",
                "Read multi block request : 0x9 0x0 0x55 0x66 0x77 0x88 0x99 0xaa 0xbb 0xcc ",
                "Write AFI : 0x1 0x0 \r\n\r\nWrite AFI : 0x1 0x0 \r\n\r\nWrite DSFID request : 0x1 0x0 \r\n\r\nWrite DSFID request : 0x1 0x0 ",
            };

            using (QuaraLio form = Board.Open())
            {
                // Index i is used both as the command index and as the index into astrLast, so
                // astrLast must follow the order of the command list.
                for (int i = 0; i < astrLast.Length; i++)
                {
                    string strBoard = Board.Execute(form, 3, i);
                    // Every ISO 15693 flow starts with the same two steps, whatever its later
                    // commands are.
                    Assert.StartsWith("Change data coding mode : 0x1 0x0 \r\n\r\nInventory request : 0xb ", strBoard);
                    Assert.EndsWith(astrLast[i] + "\r\n\r\n", strBoard);
                }
            }
        }

        [Fact]
        public void Ultralight_WritesPagesThatAReadShows()
        {
            using (QuaraLio form = Board.Open())
            {
                // Command 1 writes first, so that the read flow run next has known data to show.
                Assert.EndsWith("Write block : 0x1 0x0 \r\n\r\n", Board.Execute(form, 4, 1));

                string strBoard = Board.Execute(form, 4, 0);
                // Count 0x10 means 16 bytes. The first page read shows the written bytes 1 to 4,
                // then zeros.
                Assert.Contains("Read block : 0x10 0x1 0x2 0x3 0x4 0x0 ", strBoard);
                // The last read starts at the page holding 0xd to 0x10 and the remaining 12 bytes
                // are zero.
                Assert.EndsWith("Read block : 0x10 0xd 0xe 0xf 0x10 0x0 0x0 0x0 0x0 0x0 0x0 0x0 0x0 0x0 0x0 0x0 0x0 \r\n\r\n", strBoard);
            }
        }

        [Fact]
        public void Classic_RunsItsSevenFlows()
        {
            using (QuaraLio form = Board.Open())
            {
                // The write comes before the read so that the read shows the 16 bytes 1 to 16.
                Assert.EndsWith("Write block : 0x1 0x0 \r\n\r\n", Board.Execute(form, 5, 1));
                string strBoard = Board.Execute(form, 5, 0);
                Assert.Contains("Load Key : 0x1 0x0 \r\n\r\nAuthenticate : 0x1 0x0 ", strBoard);
                Assert.EndsWith("Read block : 0x10 0x1 0x2 0x3 0x4 0x5 0x6 0x7 0x8 0x9 0xa 0xb 0xc 0xd 0xe 0xf 0x10 \r\n\r\n", strBoard);
                Assert.EndsWith("Decrease value block : 0x1 0x0 \r\n\r\n", Board.Execute(form, 5, 2));
                Assert.EndsWith("Increase value block : 0x1 0x0 \r\n\r\n", Board.Execute(form, 5, 3));
                // Writing a value block and reading it back gives a 4-byte reply. Command 6 reads
                // the same value after Copy value.
                Assert.EndsWith("Write value block : 0x1 0x0 \r\n\r\nRead value block : 0x4 0x0 0x0 0x0 0x24 \r\n\r\n", Board.Execute(form, 5, 4));
                Assert.EndsWith("Authenticate : 0x1 0x0 \r\n\r\nWrite value block : 0x1 0x0 \r\n\r\n", Board.Execute(form, 5, 5));
                Assert.EndsWith("Copy value : 0x1 0x0 \r\n\r\nRead value block : 0x4 0x0 0x0 0x0 0x24 \r\n\r\n", Board.Execute(form, 5, 6));
            }
        }

        [Fact]
        public void CTS512B_SelectsReadsWritesAndDeactivates()
        {
            using (QuaraLio form = Board.Open())
            {
                // The two bytes from Identify come back again in the Select reply.
                Assert.EndsWith("Identify : 0x2 0x3a 0x7c \r\n\r\nSelect : 0x2 0x3a 0x7c \r\n\r\n", Board.Execute(form, 6, 0));
                Assert.EndsWith("Multi read : 0x8 0x0 0x0 0x33 0x44 0x11 0x22 0x0 0x0 \r\n\r\n", Board.Execute(form, 6, 1));
                Assert.EndsWith("Deactivate : 0x1 0x0 \r\n\r\n", Board.Execute(form, 6, 2));
            }
        }

        [Fact]
        public void CTS256B_WritesAndErasesAWordThatAReadShows()
        {
            using (QuaraLio form = Board.Open())
            {
                // Flow 2 runs first and shows the word as 0 0, so the write in the next step makes
                // a visible change.
                Assert.EndsWith("Read : 0x2 0x0 0x0 \r\n\r\nDesactivate : 0x1 0x0 \r\n\r\n", Board.Execute(form, 7, 2));
                // Flow 1 writes 0xab 0xcd and reads it back before deactivating.
                Assert.EndsWith("Write : 0x1 0x0 \r\n\r\nRead : 0x2 0xab 0xcd \r\n\r\nDesactivate : 0x1 0x0 \r\n\r\n", Board.Execute(form, 7, 1));
                // Flow 2 now reads the written word, erases it, and reads zeros again, which
                // returns the device to its state at the start of the test.
                Assert.Contains("Read : 0x2 0xab 0xcd \r\n\r\nErase : 0x1 0x0 \r\n\r\nRead : 0x2 0x0 0x0 ", Board.Execute(form, 7, 2));
                Assert.StartsWith("Request T : 0x2 ", Board.Execute(form, 7, 0));
            }
        }

        [Fact]
        public void Close_ClosesTheReaderAndTheControls()
        {
            using (QuaraLio form = Board.Open())
            {
                // Clears the recorded names left over from Open.
                Board.Sent();
                Board.Click(form, "m_btnClose");

                Assert.Equal("Close ... success\r\n", Board.Text(form));
                Assert.True(form.Controls["m_btnOpen"].Enabled);
                Assert.False(form.Controls["m_btnExecute"].Enabled);
                // The resume state reads 0 after Close, while the Exit test shows that it reads 1
                // after Open.
                Assert.Equal(0, new BBRFReader().GetResumeState());
            }
        }

        [Fact]
        public void Exit_ClosesReaderCommAndWindow()
        {
            bool bOpened = false;

            Board.RunProgram(form =>
            {
                Board.Click(form, "m_btnOpen");
                // Read inside the callback, while the reader is still open, before Exit closes it.
                bOpened = new BBRFReader().GetResumeState() == 1;
                Board.Click(form, "m_btnExit");
            });

            Assert.True(bOpened);
            Assert.Equal(0, new BBRFReader().GetResumeState());
            // Exit has closed the window, so Program.Main returned and no form is left open.
            Assert.Empty(Application.OpenForms.Cast<Form>());
        }

        [Fact]
        public void BBRFReader_ForwardsEachCallToTheDevice()
        {
            // This test calls BBRFReader directly, so it sees the raw codes that RFIDReader turns
            // into bools: 1 from OpenComm and SendCommand, 0 from OpenReader and GetData.
            BBRFReader reader = new BBRFReader();
            CommSettings commsetting = new CommSettings { baudrate = 19200, protocol = 1 };
            byte[] abyKey = { 1, 2, 3, 4, 5, 6, 7, 8 };
            byte[] abyData = Encoding.ASCII.GetBytes("QuaraLio");
            byte[] abyCipher = new byte[8];
            byte[] abyPlain = new byte[8];
            byte[] abyResult = new byte[312];

            Assert.Equal(1, reader.OpenComm("COM5:", 1, commsetting));
            Assert.Equal(19200u, reader.GetCommBaudRate());
            reader.SetCommTimeout(250);
            Assert.Equal(250u, reader.GetCommTimeout());
            Assert.Equal(0u, reader.OpenReader(1, 0));

            // Count 1 with parameter 100 sets the ISO 15693 tag type, which the next requests run
            // under.
            Assert.Equal(1u, reader.SendCommand(Encoding.ASCII.GetBytes("set tagtype\0"), new byte[] { 1, 100 }));
            Assert.Equal(0u, reader.GetData(abyResult));
            Assert.Equal(new byte[] { 1, 0 }, abyResult.Take(2));
            // With tag type 100 set, reqa fails. SendCommandGetData returns the status 0xFB and
            // also stores it as the single reply byte.
            Assert.Equal(0xFBu, reader.SendCommandGetData(Encoding.ASCII.GetBytes("reqa\0"), new byte[] { 0 }, abyResult));
            Assert.Equal(new byte[] { 1, 0xFB }, abyResult.Take(2));

            reader.DESEncrypt(0, abyKey, abyData, 8, abyCipher);
            reader.DESDecrypt(0, abyKey, abyCipher, 8, abyPlain);
            Assert.NotEqual(abyData, abyCipher);
            // Decrypting the ciphertext with the same key gives back the original 8 bytes.
            Assert.Equal(abyData, abyPlain);

            reader.GetReaderType(abyResult);
            Assert.NotEqual(0, abyResult[0]);
            // DESFire returns the same status as reqa while the ISO 15693 tag type is set.
            Assert.Equal(0xFBu, reader.DESFire((byte)DESFireCmd.cGetVersion, new byte[] { 0 }, abyResult));
        }
    }
}
