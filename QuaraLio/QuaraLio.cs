/*
 * Windows Forms front end that opens the reader on a serial port, lets the user pick a card family
 * and a command, and runs that command through the matching card class. Choosing a card fills the
 * command list and sets the tag type. Execute resets the field, applies that tag type and passes
 * both list indexes to the card class, which shares the one reader object by reference. Open and
 * Close switch which controls are enabled and track the connection in m_bIsOpen, which Exit also
 * checks before it closes the reader and the port.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RFIDWrapper;

namespace QuaraLio
{
	public class QuaraLio : System.Windows.Forms.Form
	{
		#region Member Variables

		/// <summary>
		/// True between a successful Open and a successful Close; the Open, Close and Exit handlers
		/// each check it first.
		/// </summary>
		private	bool		m_bIsOpen;
		private	RFIDReader	m_pRFReader;
		/// <summary>
		/// Tag type applied before each Execute; it starts at the value used for entries 1, 4 and 5
		/// and is changed only by selecting a card entry.
		/// </summary>
		private	byte		m_byTagType;

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Button m_btnOpen;
		private System.Windows.Forms.Button m_btnClose;
		private System.Windows.Forms.Button m_btnExit;
		private System.Windows.Forms.ComboBox m_cmbCardlist;
		private System.Windows.Forms.ComboBox m_cmbCommandlist;
		private System.Windows.Forms.Button m_btnExecute;
		private System.Windows.Forms.TextBox m_tbxBoard;
		#endregion

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public QuaraLio()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			m_pRFReader = new RFIDReader(this);

			m_bIsOpen = false;
			m_byTagType = 97;
		}

		#region Public Methods

		public void ShowMsg(string strMsg)
		{
			m_tbxBoard.Text += strMsg;
			m_tbxBoard.Text += "\r\n";
		}

		#endregion

		#region Private Methods

		private void InitComboBox_SelectItem()
		{
			m_cmbCardlist.Items.Clear();

			m_cmbCardlist.Items.Add("==== Command Select ====");
			m_cmbCardlist.Items.Add("1. ISO 14443A");
			m_cmbCardlist.Items.Add("2. ISO 14443B");
			m_cmbCardlist.Items.Add("3. ISO 15693");
			m_cmbCardlist.Items.Add("4. Mifare Ultralight");
			m_cmbCardlist.Items.Add("5. Mifare Classic");
			m_cmbCardlist.Items.Add("6. ASK CTS512B");
			m_cmbCardlist.Items.Add("7. ASK CTS256B");

			// Setting index 0 selects the header entry, so the selection-change handler takes its
			// default branch and no command list is filled until a card is picked.
			m_cmbCardlist.SelectedIndex = 0;
		}

		#endregion

		#region Events

		private void m_btnOpen_Click(object sender, System.EventArgs e)
		{
			if(!m_bIsOpen)
			{
				string txt = "Open ... ";

				// The port is opened first, and the reader only if that succeeded, because &&
				// stops at the first false.
				if(m_pRFReader.OpenComm("COM5:", 1, 9600, 1) &&
					m_pRFReader.OpenReader(1, 0))
				{
					m_btnOpen.Enabled = false;
					m_btnClose.Enabled = true;
					m_cmbCardlist.Enabled = true;
					m_btnExecute.Enabled = true;
					m_cmbCommandlist.Enabled = true;
					m_bIsOpen = true;

					InitComboBox_SelectItem();

					txt += "success\r\n";
				}
				else
				{
					// A port that opened is closed again when the reader does not open.
					m_pRFReader.CloseComm();
					txt += "fail\r\n";
				}

				// This replaces the board text, including the message written when the card list
				// was refilled.
				m_tbxBoard.Text = txt;
			}
		}

		private void m_btnClose_Click(object sender, System.EventArgs e)
		{
			if(m_bIsOpen)
			{
				string txt = "Close ... ";

				// If CloseReader fails, CloseComm is not attempted and the form stays in the open
				// state, so Close can be tried again.
				if(m_pRFReader.CloseReader() && m_pRFReader.CloseComm())
				{
					m_btnOpen.Enabled = true;
					m_btnClose.Enabled = false;
					m_cmbCardlist.Enabled = false;
					m_btnExecute.Enabled = false;
					m_cmbCommandlist.Enabled = false;
					m_bIsOpen = false;

					txt += "success\r\n";
				}
				else
					txt += "fail\r\n";

				m_tbxBoard.Text = txt;
			}
		}

		private void m_btnExit_Click(object sender, System.EventArgs e)
		{
			if(m_bIsOpen)
			{
				// The results are not checked; the form closes whatever they return.
				m_pRFReader.CloseReader();
				m_pRFReader.CloseComm();
			}

			Close();	
		}

		private void m_btnExecute_Click(object sender, System.EventArgs e)
		{
			// unchecked turns an index of -1 (nothing selected) into 4294967295, which matches no
			// case below, as the header entry at index 0 also does not.
			UInt32	dwCardList = unchecked((UInt32)m_cmbCardlist.SelectedIndex);
			UInt32	dwCommandList = unchecked((UInt32)m_cmbCommandlist.SelectedIndex);

			m_tbxBoard.Text = "";

			// Before every command flow, the field is reset and the tag type from the last card
			// selection is applied.
			m_pRFReader.ResetField();
			m_pRFReader.SetTagType(m_byTagType);

			switch(dwCardList)
			{
				case 1:
					ISO14443 ISO14443 = new ISO14443(ref m_pRFReader);
					ISO14443.CommandFlow(dwCommandList);
					break;
				case 2:
					ISO14443 = new ISO14443(ref m_pRFReader);
					// Type B shares the ISO14443 class and runs the flow one above the chosen
					// index, so its single entry at index 0 runs flow 1.
					ISO14443.CommandFlow(dwCommandList +1);
					break;
				case 3:
					ISO15693 ISO15693 = new ISO15693(ref m_pRFReader);
					ISO15693.CommandFlow(dwCommandList);
					break;
				case 4:
					Ultralight Ultralight = new Ultralight(ref m_pRFReader);
					Ultralight.UltralightCommandFlow(dwCommandList);
					break;
				case 5:
					Classic Classic = new Classic(ref m_pRFReader);
					Classic.ClassicCommandFlow(dwCommandList);
					break;
				case 6:
					CTS512B CTS512B = new CTS512B(ref m_pRFReader);
					CTS512B.CTS512BCommandFlow(dwCommandList);
					break;
				case 7:
					CTS256B CTS256B = new CTS256B(ref m_pRFReader);
					CTS256B.CTS256BCommandFlow(dwCommandList);
					break;
				default :
					break;
			}

		}

		private void m_cmbCardlist_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			int		iRFCardType = m_cmbCardlist.SelectedIndex;

			m_cmbCommandlist.Items.Clear();
			m_tbxBoard.Text = "";

			// The entries in each case must stay in the order the card class numbers its flows,
			// because Execute passes the index unchanged (one higher for type B).
			switch(iRFCardType)
			{
				case 1:
					m_cmbCommandlist.Items.Add("Select Card Type A");
					ShowMsg("ISO 14443A Command");
					m_byTagType = 97;
					break;
				case 2:
					m_cmbCommandlist.Items.Add("Select Card Type B");
					ShowMsg("ISO 14443 B");
					m_byTagType = 98;
					break;
				case 3:
					m_cmbCommandlist.Items.Add("Inventory Request");
					m_cmbCommandlist.Items.Add("Get System Information Request");
					m_cmbCommandlist.Items.Add("Get Multi Block Security Status Request");
					m_cmbCommandlist.Items.Add("Quiet / Select / Ready Request");
					m_cmbCommandlist.Items.Add("Write/Read Single Block Request");
					m_cmbCommandlist.Items.Add("Write/Read Multiple Block Request");
					m_cmbCommandlist.Items.Add("Write AFI/DSFID Request");
					ShowMsg("ISO 15693A Command");
					m_byTagType = 100;
					break;
				case 4:
					m_cmbCommandlist.Items.Add("Read Block");
					m_cmbCommandlist.Items.Add("Write Block");
					ShowMsg("Mifare Ultralight Command");
					m_byTagType = 97;
					break;
				case 5:
					m_cmbCommandlist.Items.Add("Read Block");
					m_cmbCommandlist.Items.Add("Write Block");
					m_cmbCommandlist.Items.Add("Decrease Block");
					m_cmbCommandlist.Items.Add("Increase VBlock");
					m_cmbCommandlist.Items.Add("Read Value");
					m_cmbCommandlist.Items.Add("Write Value");
					m_cmbCommandlist.Items.Add("Copy Value");
					ShowMsg("Mifare Classic Command");
					m_byTagType = 97;
					break;
				case 6:
					m_cmbCommandlist.Items.Add("Select card");
					m_cmbCommandlist.Items.Add("Read/Write/Update/Multi read");
					m_cmbCommandlist.Items.Add("Deactive card");
					ShowMsg("ASK CTS512B Command");
					m_byTagType = 98;
					break;
				case 7:
					m_cmbCommandlist.Items.Add("Read");
					m_cmbCommandlist.Items.Add("Write");
					m_cmbCommandlist.Items.Add("Erase");
					ShowMsg("ASK CTS256B Command");
					m_byTagType = 98;
					break;
				default :
					ShowMsg("Command Select... \r\n");
					// Returning here skips setting index 0, which would throw on the empty command
					// list.
					return;
			}

			// Preselects the first command, so Execute gets index 0 unless another command is
			// picked.
			m_cmbCommandlist.SelectedIndex = 0;
		}

		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Components are disposed only on an explicit Dispose, not during finalization.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.m_btnOpen = new System.Windows.Forms.Button();
			this.m_btnClose = new System.Windows.Forms.Button();
			this.m_btnExit = new System.Windows.Forms.Button();
			this.m_cmbCardlist = new System.Windows.Forms.ComboBox();
			this.m_cmbCommandlist = new System.Windows.Forms.ComboBox();
			this.m_btnExecute = new System.Windows.Forms.Button();
			this.m_tbxBoard = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// m_btnOpen
			// 
			this.m_btnOpen.Location = new System.Drawing.Point(4, 4);
			this.m_btnOpen.Name = "m_btnOpen";
			this.m_btnOpen.Size = new System.Drawing.Size(72, 22);
			this.m_btnOpen.TabIndex = 0;
			this.m_btnOpen.Text = "Open";
			this.m_btnOpen.Click += new System.EventHandler(this.m_btnOpen_Click);
			// 
			// m_btnClose
			// 
			this.m_btnClose.Location = new System.Drawing.Point(82, 4);
			this.m_btnClose.Name = "m_btnClose";
			this.m_btnClose.Size = new System.Drawing.Size(72, 22);
			this.m_btnClose.TabIndex = 0;
			this.m_btnClose.Text = "Close";
			this.m_btnClose.Click += new System.EventHandler(this.m_btnClose_Click);
			// 
			// m_btnExit
			// 
			this.m_btnExit.Location = new System.Drawing.Point(160, 4);
			this.m_btnExit.Name = "m_btnExit";
			this.m_btnExit.Size = new System.Drawing.Size(72, 22);
			this.m_btnExit.TabIndex = 0;
			this.m_btnExit.Text = "Exit";
			this.m_btnExit.Click += new System.EventHandler(this.m_btnExit_Click);
			// 
			// m_cmbCardlist
			// 
			this.m_cmbCardlist.Location = new System.Drawing.Point(4, 31);
			this.m_cmbCardlist.Name = "m_cmbCardlist";
			this.m_cmbCardlist.Size = new System.Drawing.Size(150, 22);
			this.m_cmbCardlist.TabIndex = 1;
			this.m_cmbCardlist.SelectedIndexChanged += new System.EventHandler(this.m_cmbCardlist_SelectedIndexChanged);
			// 
			// m_cmbCommandlist
			// 
			this.m_cmbCommandlist.Location = new System.Drawing.Point(4, 59);
			this.m_cmbCommandlist.Name = "m_cmbCommandlist";
			this.m_cmbCommandlist.Size = new System.Drawing.Size(150, 22);
			this.m_cmbCommandlist.TabIndex = 1;
			// 
			// m_btnExecute
			// 
			this.m_btnExecute.Location = new System.Drawing.Point(160, 30);
			this.m_btnExecute.Name = "m_btnExecute";
			this.m_btnExecute.Size = new System.Drawing.Size(72, 51);
			this.m_btnExecute.TabIndex = 0;
			this.m_btnExecute.Text = "Execute";
			this.m_btnExecute.Click += new System.EventHandler(this.m_btnExecute_Click);
			// 
			// m_tbxBoard
			// 
			this.m_tbxBoard.Location = new System.Drawing.Point(4, 88);
			this.m_tbxBoard.Multiline = true;
			this.m_tbxBoard.Name = "m_tbxBoard";
			this.m_tbxBoard.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.m_tbxBoard.Size = new System.Drawing.Size(228, 177);
			this.m_tbxBoard.TabIndex = 2;
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.m_tbxBoard);
			this.Controls.Add(this.m_cmbCommandlist);
			this.Controls.Add(this.m_cmbCardlist);
			this.Controls.Add(this.m_btnExecute);
			this.Controls.Add(this.m_btnExit);
			this.Controls.Add(this.m_btnClose);
			this.Controls.Add(this.m_btnOpen);
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.Text = "Form1";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
