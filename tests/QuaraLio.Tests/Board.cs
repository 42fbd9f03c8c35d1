using System;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaraLio.Tests
{
    /// <summary>
    /// Drives the program's own window with its own controls and reads its board. The reader
    /// calls go through RFIDReader and BBRFReader to the stand-in device in stubs/.
    /// </summary>
    static class Board
    {
        public static QuaraLio Show()
        {
            QuaraLio form = new QuaraLio();
            form.Show();
            return form;
        }

        public static QuaraLio Open()
        {
            QuaraLio form = Show();
            Click(form, "m_btnOpen");
            return form;
        }

        public static void Click(Form form, string strName)
        {
            ((Button)form.Controls[strName]).PerformClick();
        }

        public static ComboBox Combo(Form form, string strName)
        {
            return (ComboBox)form.Controls[strName];
        }

        public static string Text(Form form)
        {
            return form.Controls["m_tbxBoard"].Text;
        }

        /// <summary>
        /// Picks the card family and its command, presses Execute and gives the board.
        /// </summary>
        public static string Execute(Form form, int nCard, int nCommand)
        {
            Combo(form, "m_cmbCardlist").SelectedIndex = nCard;
            Combo(form, "m_cmbCommandlist").SelectedIndex = nCommand;
            Click(form, "m_btnExecute");
            return Text(form);
        }

        /// <summary>
        /// The names of the commands the device took since the last call, one a line.
        /// </summary>
        public static string Sent()
        {
            BBRFReader reader = new BBRFReader();
            byte[] abyBuffer = new byte[4096];

            reader.SetDebugOutputState(1);
            reader.GetDebugOutput(abyBuffer);
            return Encoding.ASCII.GetString(abyBuffer, 0, Array.IndexOf(abyBuffer, (byte)0));
        }

        /// <summary>
        /// Starts the program as the README does, through Program.Main, and runs act on its
        /// window once the message loop is up; act must close the window.
        /// </summary>
        public static void RunProgram(Action<Form> act)
        {
            Timer timer = new Timer();
            Exception error = null;

            timer.Interval = 100;
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                Form form = Application.OpenForms[0];
                try { act(form); }
                catch (Exception ex) { error = ex; form.Close(); }
            };
            timer.Start();
            typeof(QuaraLio).Assembly.EntryPoint.Invoke(null, null);
            if (error != null) throw error;
        }
    }
}
