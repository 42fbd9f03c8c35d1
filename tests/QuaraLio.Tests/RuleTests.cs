/*
 * These tests build RFIDReader and the card classes directly on a window from Board.Show, so they
 * can reach failure branches that the buttons cannot. They check that flows stop at the first
 * failing step, that unknown flow numbers send nothing, that Execute with no command selected runs
 * no flow, and that Close does nothing while the form has not opened the reader. They also check
 * that RFIDReader turns native codes and error replies into false.
 */
using System.Linq;
using System.Reflection;
using RFIDWrapper;
using Xunit;

namespace QuaraLio.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// A reader opened through the program's own RFIDReader, showing on the window's board.
        /// </summary>
        private static RFIDReader OpenReader(QuaraLio form, byte byTagType)
        {
            RFIDReader reader = new RFIDReader(form);

            // Opens the reader without the Open button, so the form itself still treats the reader
            // as closed.
            Assert.True(reader.OpenComm("COM5:", 1, 9600, 1) && reader.OpenReader(1, 0));
            Assert.True(reader.ResetField() && reader.SetTagType(byTagType));
            // Clears the names recorded during setup, so that each test's Sent call shows only its
            // own commands.
            Board.Sent();
            return reader;
        }

        [Fact]
        public void Flow_StopsAtItsFirstFailingStep()
        {
            using (QuaraLio form = Board.Show())
            {
                RFIDReader reader = OpenReader(form, 97);

                // An ISO 15693 flow while the type A tag type is set: no tag answers.
                Assert.False(new ISO15693(ref reader).CommandFlow(4));
                // Only the first command was sent, because the && chain stopped at the failing
                // step.
                Assert.Equal("changedata mode\n", Board.Sent());
                Assert.EndsWith("Change data coding mode : 0x1 0xfb \r\n\r\n", Board.Text(form));

                // Classic with another key than the card's stops at Authenticate.
                Classic classic = new Classic(ref reader);
                // Reflection replaces the private key with one that differs from the card's key.
                typeof(Classic).GetField("abyDefaultKey", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(classic, new byte[] { 1, 2, 3, 4, 5, 6 });
                Assert.False(classic.ClassicCommandFlow(0));
                // No read follows auth key, because the flow returned at the failed
                // authentication.
                Assert.EndsWith("select\nload key\nauth key\n", Board.Sent());
                Assert.EndsWith("Authenticate : 0x1 0xfc \r\n\r\n", Board.Text(form));
            }
        }

        [Fact]
        public void UnknownFlowNumber_ReturnsFalseWithoutACommand()
        {
            using (QuaraLio form = Board.Show())
            {
                RFIDReader reader = OpenReader(form, 97);

                // Each number is one past the last flow of its class: ISO14443 has 0 and 1,
                // ISO15693 and Classic have 0 to 6, and the rest have 0 to 2.
                Assert.False(new ISO14443(ref reader).CommandFlow(2));
                Assert.False(new ISO15693(ref reader).CommandFlow(7));
                Assert.False(new Ultralight(ref reader).UltralightCommandFlow(2));
                Assert.False(new Classic(ref reader).ClassicCommandFlow(7));
                Assert.False(new CTS512B(ref reader).CTS512BCommandFlow(3));
                Assert.False(new CTS256B(ref reader).CTS256BCommandFlow(3));
                // The empty string shows that none of the unknown flows reached the device.
                Assert.Equal("", Board.Sent());
            }
        }

        [Fact]
        public void Execute_WithNoCommandSelected_RunsNoFlow()
        {
            using (QuaraLio form = Board.Open())
            {
                Board.Combo(form, "m_cmbCardlist").SelectedIndex = 3;
                // Selecting a family and then the prompt entry leaves the command list empty with
                // nothing selected.
                Board.Combo(form, "m_cmbCardlist").SelectedIndex = 0;
                Board.Sent();
                Board.Click(form, "m_btnExecute");

                // Execute still resets the field and sets the tag type, but it runs no flow and
                // writes nothing to the board.
                Assert.Equal("reset field\nset tagtype\n", Board.Sent());
                Assert.Equal("", Board.Text(form));
            }
        }

        [Fact]
        public void Close_WhenNotOpen_DoesNothing()
        {
            using (QuaraLio form = Board.Show())
            {
                OpenReader(form, 97);
                // Because the form did not open the reader, Close writes nothing and the reader
                // stays open, as the resume state of 1 shows.
                Board.Click(form, "m_btnClose");

                Assert.Equal("", Board.Text(form));
                Assert.True(form.Controls["m_btnOpen"].Enabled);
                Assert.Equal(1, new BBRFReader().GetResumeState());
            }
        }

        [Fact]
        public void RFIDReader_FailsBeforeItIsOpenAndOnAnErrorReply()
        {
            using (QuaraLio form = Board.Show())
            {
                RFIDReader reader = new RFIDReader(form);
                byte[] abyResult = new byte[312];

                // Both calls report true even when nothing is open, because CloseComm always
                // returns true.
                Assert.True(reader.CloseReader() && reader.CloseComm());
                Assert.False(reader.OpenReader(1, 0));
                // Without an open port and reader, even a known command is refused.
                Assert.False(reader.SendCommand("reset field", new byte[] { 0 }));

                reader = OpenReader(form, 100);
                // With the reader open, an unknown command name is still refused.
                Assert.False(reader.SendCommand("no such command", new byte[] { 0 }));
                Assert.True(reader.SendCommand("reqa", new byte[] { 0 }));
                // The reqa request was accepted, but under tag type 100 GetData sees a nonzero
                // status and returns false, leaving 0xFB as the only reply byte.
                Assert.False(reader.GetData(abyResult));
                Assert.Equal(new byte[] { 1, 0xFB }, abyResult.Take(2));
                // Tag type 0 is refused, so SetTagType returns false.
                Assert.False(reader.SetTagType(0));
            }
        }
    }
}
