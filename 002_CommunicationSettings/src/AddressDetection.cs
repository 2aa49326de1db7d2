/*
 * Scans device addresses 1 to 254 over the serial connection from a worker thread, while a
 * borderless modal form shows progress. The constructor starts the thread and then blocks in
 * ShowDialog, so a caller reads DetectedAddress only after the scan has closed the form. The
 * worker never touches controls directly. It marshals label updates, message boxes and the final
 * DialogResult through Invoke, and setting DialogResult is what closes the modal form. Pressing
 * Escape aborts the worker, and its catch block closes the port and cancels the dialog.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Communication;
using System.Threading;

namespace CommunicationSettings
{
	public class AddressDetection : Form
	{
		#region Members

		private Label label;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private Container components;

		/// <summary>
		/// Stays -1 unless a probe succeeds; then it holds the address, from 1 to 254, that
		/// answered.
		/// </summary>
		public int DetectedAddress	= -1;
		UpdateInfo		updateInfo	= null;
		ShowMessage		showMessage	= null;
		/// <summary>
		/// Kept in a field so the Escape handler can abort the scan.
		/// </summary>
		private Thread	workerThread;

		#endregion
		
		#region Delegates

		private delegate void UpdateInfo( string info );
		private delegate void ShowMessage( string mesg, MessageBoxIcon mbi );
		#endregion

		#region Constructors	

		public AddressDetection( Form parent )
		{
			InitializeComponent( );

			updateInfo	= new UpdateInfo( this.UpdateInfoFunc );
			showMessage	= new ShowMessage( this.ShowMessageFunc );

			ThreadStart threadStart = new ThreadStart( Run );
			workerThread = new Thread( threadStart );

			// start thread
			workerThread.Start( );

			// The thread must be started before this call, because ShowDialog does not return
			// until the worker sets DialogResult.
			this.ShowDialog( parent );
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

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent( )
		{
			this.label = new System.Windows.Forms.Label( );
			this.SuspendLayout( );
			// 
			// label
			// 
			this.label.Dock = System.Windows.Forms.DockStyle.Fill;
			this.label.Location = new System.Drawing.Point( 0, 0 );
			this.label.Name = "label";
			this.label.Size = new System.Drawing.Size( 254, 120 );
			this.label.TabIndex = 0;
			this.label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// AddressDetection
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.ClientSize = new System.Drawing.Size( 254, 120 );
			this.Controls.Add( this.label );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "AddressDetection";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "InfoForm";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler( this.AddressDetection_KeyDown );
			this.ResumeLayout( false );

		}
		#endregion
		
		#region Methods

		// Update information
		private void UpdateInfoFunc( string info )
		{
			label.Text = info;
		}

		// Show message
		private void ShowMessageFunc( string mesg, MessageBoxIcon mbi )
		{
			MessageBox.Show( this, mesg, "Result", MessageBoxButtons.OK, mbi );
		}

		// Worker thread
		private void Run( )
		{
			byte speed = Configuration.Current.SerialSpeed;

			try
			{
				// wait form to be visible, with its window made and owned by the window thread (Mono
				// shows it visible before, and has its handle before it knows that thread)
				while ( !this.Visible || !this.InvokeRequired );

				this.Invoke( updateInfo, new object[] { "Detecting..." } );

				if ( Connection.ComOpen( false ) == false )
				{
					Connection.Close( );
					throw new Exception( "Can't open communication port!\nPlease check connection." );
				}

				// Counts probes and is passed to Send and Receive. After address i has been probed
				// it equals i, so its largest value, 254, still fits in a byte.
				byte tries = 0;

				// detect over the range 1 - 254
				for ( int i = 1; i < 255; i++ )
				{
					this.Invoke( updateInfo, new object[] { "Detecting...\n\nAddress " + i.ToString( ) + " ..." } );

					byte[]	buffer = new Byte[2048];
					int		readed;

					// Each probe is two bytes: the candidate address followed by 0x11.
					buffer[0] = (byte) i;
					buffer[1] = 0x11;

					try
					{
						Connection.Send( buffer, 2, tries );
						readed = Connection.Receive( ref buffer, tries );
					}
					catch ( System.Exception )
					{
						// A send or receive failure counts as no reply, so the scan moves on to
						// the next address.
						readed = 0;
					}

					// set try number
					tries ++;

					// Only a reply of exactly 18 bytes counts as a hit, and the first such address
					// ends the scan.
					if ( readed == 18 )
					{
						// The port is closed before the message box is shown, as on the other two
						// exits.
						Connection.Close( );

						DetectedAddress = i;
						this.Invoke( showMessage, new object[] { "Address detected as " + i.ToString( ), MessageBoxIcon.Information } );
						this.Invoke( new MethodInvoker( ( ) => DialogResult = DialogResult.OK ) );

						return;
					}
				}

				// nothing was detected
				Connection.Close( );
				this.Invoke( showMessage, new object[] { "Can't detect any address", MessageBoxIcon.Information } );
				this.Invoke( updateInfo, new object[] { "" } );

				this.Invoke( new MethodInvoker( ( ) => DialogResult = DialogResult.OK ) );
			}
			catch ( Exception exception )
			{
				// also when Escape aborted the scan
				Connection.Close( );
				this.Invoke( showMessage, new object[] { exception.Message, MessageBoxIcon.Error } );

				this.Invoke( new MethodInvoker( ( ) => DialogResult = DialogResult.Cancel ) );
			}
		}
		#endregion

		private void AddressDetection_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if ( e.KeyCode == Keys.Escape )
				workerThread.Abort( );
		}
	}
}
