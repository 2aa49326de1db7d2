/*
 * Dialog that asks the device at one address to take a new one. The current address comes from the
 * constructor or from an AddressDetection scan started by the Detect button. The Set button opens
 * the port, sends a three-byte request and judges the reply. On success it sets DialogResult to
 * OK, which closes the dialog; on failure it shows an error and stays open.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Communication;

namespace CommunicationSettings
{
	public class SetNewAddress : System.Windows.Forms.Form
	{
		#region Components

		private System.Windows.Forms.Button buttonSet;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Label label3;
		public System.Windows.Forms.NumericUpDown numericUpDownAddr;
		private System.Windows.Forms.Button buttonDetect;
		private System.Windows.Forms.Label label1;
		public System.Windows.Forms.NumericUpDown numericUpDownCurrAddr;

		private System.ComponentModel.Container components = null;

		#endregion

		#region Constructors

		public SetNewAddress( decimal addr )
		{
			InitializeComponent( );

			// NumericUpDown rejects a value outside its 1 to 255 range with
			// ArgumentOutOfRangeException, so addr must lie in that range.
			numericUpDownCurrAddr.Value = addr;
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
			this.buttonSet = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.numericUpDownAddr = new System.Windows.Forms.NumericUpDown();
			this.buttonDetect = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.numericUpDownCurrAddr = new System.Windows.Forms.NumericUpDown();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownAddr)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownCurrAddr)).BeginInit();
			this.SuspendLayout();
			// 
			// buttonSet
			// 
			this.buttonSet.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.buttonSet.Location = new System.Drawing.Point(31, 76);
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
			this.buttonCancel.Location = new System.Drawing.Point(135, 76);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 36;
			this.buttonCancel.Text = "Cancel";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(26, 41);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(85, 20);
			this.label3.TabIndex = 37;
			this.label3.Text = "Address to set:";
			this.label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// numericUpDownAddr
			// 
			this.numericUpDownAddr.Location = new System.Drawing.Point(117, 39);
			this.numericUpDownAddr.Maximum = new System.Decimal(new int[] {
																			  255,
																			  0,
																			  0,
																			  0});
			this.numericUpDownAddr.Minimum = new System.Decimal(new int[] {
																			  1,
																			  0,
																			  0,
																			  0});
			this.numericUpDownAddr.Name = "numericUpDownAddr";
			this.numericUpDownAddr.Size = new System.Drawing.Size(48, 20);
			this.numericUpDownAddr.TabIndex = 38;
			this.numericUpDownAddr.Value = new System.Decimal(new int[] {
																			1,
																			0,
																			0,
																			0});
			// 
			// buttonDetect
			// 
			this.buttonDetect.Location = new System.Drawing.Point(188, 8);
			this.buttonDetect.Name = "buttonDetect";
			this.buttonDetect.Size = new System.Drawing.Size(48, 23);
			this.buttonDetect.TabIndex = 39;
			this.buttonDetect.Text = "Detect";
			this.buttonDetect.Click += new System.EventHandler(this.buttonDetect_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(26, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(85, 20);
			this.label1.TabIndex = 40;
			this.label1.Text = "Current address:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// numericUpDownCurrAddr
			// 
			this.numericUpDownCurrAddr.Location = new System.Drawing.Point(117, 8);
			this.numericUpDownCurrAddr.Maximum = new System.Decimal(new int[] {
																				  255,
																				  0,
																				  0,
																				  0});
			this.numericUpDownCurrAddr.Minimum = new System.Decimal(new int[] {
																				  1,
																				  0,
																				  0,
																				  0});
			this.numericUpDownCurrAddr.Name = "numericUpDownCurrAddr";
			this.numericUpDownCurrAddr.Size = new System.Drawing.Size(48, 20);
			this.numericUpDownCurrAddr.TabIndex = 41;
			this.numericUpDownCurrAddr.Value = new System.Decimal(new int[] {
																				1,
																				0,
																				0,
																				0});
			// 
			// SetNewAddress
			// 
			this.AcceptButton = this.buttonSet;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(248, 111);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.numericUpDownCurrAddr);
			this.Controls.Add(this.buttonDetect);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.numericUpDownAddr);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonSet);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "SetNewAddress";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Set New Address";
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownAddr)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownCurrAddr)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region Methods

		// On "Set" button click
		private void buttonSet_Click(object sender, System.EventArgs e)
		{
			try
			{
				if ( Connection.ComOpen( false ) == false )
				{
					Connection.Close( );
					MessageBox.Show( this, "Can't open communication port!\r\nPlease check connection.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
					return;
				}
			}
			catch ( Exception caught )
			{
				MessageBox.Show( this, caught.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return;
			}

			byte[]	buffer = new Byte[2048];
			byte	tries;
			int		readed;			

			// prepare message to send
			buffer[0] = (byte) numericUpDownCurrAddr.Value;
			// The request is the current address, 0x49, then the new address. Both up-downs are
			// limited to 1 to 255, so the byte casts never wrap.
			buffer[1] = 0x49;
			buffer[2] = (byte) numericUpDownAddr.Value;

			tries = 0;

			// communicate
			try
			{
				Connection.Send( buffer, 3, tries );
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
			if ( ( readed < 1 ) || ( buffer[1] > 128 ) )
			{
				// Reached when nothing was read, including after a send or receive exception, or
				// when the second reply byte is above 128.
				MessageBox.Show( this, "Can't set new address.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return;
			}

			MessageBox.Show( this, "New address has been set");

			DialogResult = DialogResult.OK;
		}

		private void buttonDetect_Click(object sender, System.EventArgs e)
		{
			// The constructor runs the whole scan modally, so the result is ready when it returns.
			// A detected address of 1 to 254 fits the up-down range.
			AddressDetection addrDetection = new AddressDetection( this );

			if ( addrDetection.DetectedAddress >= 0 )
			{
				numericUpDownCurrAddr.Value = addrDetection.DetectedAddress;
			}

			addrDetection.Dispose( );
		}
		#endregion
	}
}
