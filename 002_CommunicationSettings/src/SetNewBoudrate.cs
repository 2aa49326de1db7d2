/*
 * Dialog that asks the configured device to switch to another serial speed and protocol mode. Both
 * speed lists are filled from BoudrateConst.BoudrateName, so a combo box index is the same speed
 * index the configuration stores. The current speed can be picked by hand or found by
 * BoudrateDetection. Set opens the port at the current speed, sends a seven-byte request and
 * reports the outcome, closing the dialog with OK unless the reply signals an error.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Communication;

namespace CommunicationSettings
{
	public class SetNewBoudrate : System.Windows.Forms.Form
	{
		#region Components
		private System.Windows.Forms.ComboBox comboBoxBoudrate;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button buttonDetect;
		public System.Windows.Forms.ComboBox comboBoxSetBoudrate;
		private System.Windows.Forms.Button buttonSet;
		private System.Windows.Forms.Button buttonCancel;
		/// <summary>
		/// Speed index given to the constructor and selected in both lists.
		/// </summary>
		int boudrateIndex;

		public System.Windows.Forms.ComboBox comboBoxSetMode;
		private System.Windows.Forms.Label label2;
		public System.Windows.Forms.CheckBox checkBoxChangeMode;
		
		private System.ComponentModel.Container components = null;
		#endregion

		#region Constructors
		public SetNewBoudrate( int bri )
		{
			InitializeComponent( );
			boudrateIndex = bri;
			// boudrates combo box
			foreach ( string bd in BoudrateConst.BoudrateName )
			{
				comboBoxBoudrate.Items.Add( bd );
				comboBoxSetBoudrate.Items.Add( bd );
			}

			// select visible boudrates
			comboBoxBoudrate.SelectedIndex		= boudrateIndex;
			// ComboBox throws ArgumentOutOfRangeException unless bri is -1 or a valid index into
			// the name list.
			comboBoxSetBoudrate.SelectedIndex	= boudrateIndex;
		}
		#endregion

		#region IDisposable implementation

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose( );
			}
			base.Dispose( disposing );
		}
		#endregion
		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.comboBoxBoudrate = new System.Windows.Forms.ComboBox();
			this.label7 = new System.Windows.Forms.Label();
			this.buttonDetect = new System.Windows.Forms.Button();
			this.comboBoxSetBoudrate = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.buttonSet = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.comboBoxSetMode = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.checkBoxChangeMode = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// comboBoxBoudrate
			// 
			this.comboBoxBoudrate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxBoudrate.Location = new System.Drawing.Point(96, 8);
			this.comboBoxBoudrate.Name = "comboBoxBoudrate";
			this.comboBoxBoudrate.Size = new System.Drawing.Size(85, 21);
			this.comboBoxBoudrate.TabIndex = 30;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(0, 8);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(96, 23);
			this.label7.TabIndex = 29;
			this.label7.Text = "Current boudrate:";
			this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// buttonDetect
			// 
			this.buttonDetect.Location = new System.Drawing.Point(192, 8);
			this.buttonDetect.Name = "buttonDetect";
			this.buttonDetect.Size = new System.Drawing.Size(48, 23);
			this.buttonDetect.TabIndex = 31;
			this.buttonDetect.Text = "Detect";
			this.buttonDetect.Click += new System.EventHandler(this.buttonDetect_Click);
			// 
			// comboBoxSetBoudrate
			// 
			this.comboBoxSetBoudrate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxSetBoudrate.Location = new System.Drawing.Point(96, 40);
			this.comboBoxSetBoudrate.Name = "comboBoxSetBoudrate";
			this.comboBoxSetBoudrate.Size = new System.Drawing.Size(85, 21);
			this.comboBoxSetBoudrate.TabIndex = 33;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(0, 40);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(96, 23);
			this.label1.TabIndex = 32;
			this.label1.Text = "Boudrate to set:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// buttonSet
			// 
			this.buttonSet.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.buttonSet.Location = new System.Drawing.Point(31, 139);
			this.buttonSet.Name = "buttonSet";
			this.buttonSet.Size = new System.Drawing.Size(75, 23);
			this.buttonSet.TabIndex = 34;
			this.buttonSet.Text = "Set";
			this.buttonSet.Click += new System.EventHandler(this.buttonSet_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.buttonCancel.Location = new System.Drawing.Point(135, 139);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 36;
			this.buttonCancel.Text = "Cancel";
			// 
			// comboBoxSetMode
			// 
			this.comboBoxSetMode.Items.AddRange(new object[] {
                                                                 "Modbus/WeldaRia",
                                                                 "BACnet MS/TP"});
			this.comboBoxSetMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxSetMode.Location = new System.Drawing.Point(96, 72);
			this.comboBoxSetMode.Name = "comboBoxSetMode";
			this.comboBoxSetMode.Size = new System.Drawing.Size(114, 21);
			this.comboBoxSetMode.TabIndex = 38;
			this.comboBoxSetMode.Text = "Modbus/WeldaRia";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(0, 72);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(96, 23);
			this.label2.TabIndex = 37;
			this.label2.Text = "Mode to set:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// checkBoxChangeMode
			// 
			this.checkBoxChangeMode.AutoSize = true;
			this.checkBoxChangeMode.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.checkBoxChangeMode.Location = new System.Drawing.Point(57, 105);
			this.checkBoxChangeMode.Name = "checkBoxChangeMode";
			this.checkBoxChangeMode.Size = new System.Drawing.Size(151, 17);
			this.checkBoxChangeMode.TabIndex = 39;
			this.checkBoxChangeMode.Text = "Take changes after restart";
			this.checkBoxChangeMode.UseVisualStyleBackColor = true;
			// 
			// SetNewBoudrate
			// 
			this.AcceptButton = this.buttonSet;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(248, 171);
			this.Controls.Add(this.checkBoxChangeMode);
			this.Controls.Add(this.comboBoxSetMode);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonSet);
			this.Controls.Add(this.comboBoxSetBoudrate);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.buttonDetect);
			this.Controls.Add(this.comboBoxBoudrate);
			this.Controls.Add(this.label7);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "SetNewBoudrate";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Set New Boudrate and Mode";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		private void buttonDetect_Click(object sender, System.EventArgs e)
		{
			// Returns only after the modal scan ends. A result of -1 means no speed was found, and
			// the selection is left as it was.
			BoudrateDetection boudrateDetection = new BoudrateDetection( this );

			if ( boudrateDetection.DetectedBoudrateIndex >= 0 )
			{
				comboBoxBoudrate.SelectedIndex = boudrateDetection.DetectedBoudrateIndex;
			}

			boudrateDetection.Dispose( );
		}

		private void buttonSet_Click(object sender, System.EventArgs e)
		{
			byte oldSpeed = Configuration.Current.SerialSpeed;
			try
			{
				// The port opens at the device's current speed. The saved value is restored right
				// after ComOpen, or when it throws, so the configuration is left unchanged.
				Configuration.Current.SerialSpeed = (byte) comboBoxBoudrate.SelectedIndex;
				bool opened = Connection.ComOpen( false );
				Configuration.Current.SerialSpeed = oldSpeed;
				if ( opened == false )
				{
					Connection.Close( );
					MessageBox.Show( this, "Can't open communication port!\r\nPlease check connection.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
					return;
				}
			}
			catch ( Exception caught )
			{
				Configuration.Current.SerialSpeed = oldSpeed;
				MessageBox.Show( this, caught.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return;
			}

			byte[]	buffer = new Byte[2048];
			byte	tries;
			int		readed;			

			// prepare message to send
			buffer[0] = (byte) Configuration.Current.DeviceAddr;
			// Request layout: device address, 0x7E, new speed index, mode index, two zero bytes,
			// then a restart flag of 1 or 0 taken from the check box.
			buffer[1] = 0x7E;
			buffer[2] = (byte) comboBoxSetBoudrate.SelectedIndex;
			buffer[3] = (byte) comboBoxSetMode.SelectedIndex;
			buffer[4] = (byte) 0;
			buffer[5] = (byte) 0;
			if ( checkBoxChangeMode.Checked ) 
			{
				buffer[6] = 1;
			}
			else
			{
				buffer[6] = 0;
			}

			tries = 0;

			// communicate
			try
			{
				Connection.Send( buffer, 7, tries );
				readed = Connection.Receive( ref buffer, tries );
			}
			catch ( System.Exception )
			{
				readed = 0;				
			}

			// increase tries counter
			tries++;
			
			// close port
			Connection.Close( );

			// check for error
			if ( ( readed > 0 ) && ( buffer[1] > 128 ) )
			{
				// Only a reply of at least one byte whose second byte exceeds 128 is reported as
				// failure. When nothing was read, including after an exception, the code goes on
				// to report success.
				MessageBox.Show( this, "Can't set new boud rate.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return;
			}

			// The name shown comes from the list the user chose, at the same index that was sent
			// in the request.
			MessageBox.Show( this, BoudrateConst.BoudrateName[comboBoxSetBoudrate.SelectedIndex] + " boudrate has been set");
			DialogResult = DialogResult.OK;
		}
	}
}
