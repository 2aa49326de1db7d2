/*
 * Finds the serial speed at which the configured device answers, by probing each entry of the
 * BoudrateConst tables in order from a worker thread behind a borderless modal progress form. For
 * each candidate the worker writes its index into Configuration.Current.SerialSpeed, opens the
 * port, sends a two-byte probe to Configuration.Current.DeviceAddr and closes the port again. The
 * saved speed is written back on every way out of Run, so the shared configuration is unchanged
 * after the scan and only DetectedBoudrateIndex carries the result. The constructor blocks in
 * ShowDialog until the worker sets DialogResult through Invoke, and Escape aborts the worker.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Communication;
using System.Threading;

namespace CommunicationSettings
{
	public class BoudrateDetection : Form
	{
		#region Members

		private Label label;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private Container components;

		/// <summary>
		/// An index into BoudrateConst.Boudrate and BoudrateName, or -1 when no speed answered or
		/// the scan failed.
		/// </summary>
		public int DetectedBoudrateIndex	= -1;
		UpdateInfo		updateInfo	= null;
		ShowMessage		showMessage	= null;
		private Thread	workerThread;

		#endregion
		
		#region Delegates

		private delegate void UpdateInfo( string info );
		private delegate void ShowMessage( string mesg, MessageBoxIcon mbi );
		#endregion

		#region Constructors	

		public BoudrateDetection( Form parent )
		{
			InitializeComponent( );

			updateInfo	= new UpdateInfo( this.UpdateInfoFunc );
			showMessage	= new ShowMessage( this.ShowMessageFunc );

			ThreadStart threadStart = new ThreadStart( Run );
			workerThread = new Thread( threadStart );

			// start thread
			workerThread.Start( );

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
			// BoudrateDetection
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.ClientSize = new System.Drawing.Size( 254, 120 );
			this.Controls.Add( this.label );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "BoudrateDetection";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "InfoForm";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler( this.BoudrateDetection_KeyDown );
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
			// Saved so that the speed index, which changes with each probe, can be restored before
			// leaving.
			byte oldSpeed = Configuration.Current.SerialSpeed;
			byte tries = 0;

			try
			{
				// wait form to be visible, with its window made and owned by the window thread (Mono
				// shows it visible before, and has its handle before it knows that thread)
				while ( !this.Visible || !this.InvokeRequired );

				this.Invoke( updateInfo, new object[] { "Detecting..." } );

				// check each known boudrate
				for ( int i = 0; i < BoudrateConst.Boudrate.Length; i++ )
				{
					// The configuration stores the table index, not a rate value. For example, the
					// third table entry is tried with SerialSpeed set to 2.
					Configuration.Current.SerialSpeed = (byte) i;
					if ( Connection.ComOpen( false ) == false )
					{
						Connection.Close( );
						// Restored before throwing, and the catch block restores it again.
						Configuration.Current.SerialSpeed = oldSpeed;
						throw new Exception( "Can't open communication port!\nPlease check connection." );
					}
					
					this.Invoke( updateInfo, new object[] { "Detecting...\n\nChecking " + BoudrateConst.BoudrateName[i] + " boudrate..." } );

					byte[]	buffer = new Byte[2048];
					int		readed;

					buffer[0] = Configuration.Current.DeviceAddr;
					buffer[1] = 0x11;

					try
					{
						Connection.Send( buffer, 2, tries );
						readed = Connection.Receive( ref buffer, tries );
					}
					catch ( System.Exception )
					{
						readed = 0;
					}

					// set try number
					tries ++;

					// The port is closed after every probe, hit or not, so the next candidate
					// opens it afresh.
					Connection.Close( );
					
					// As in the address scan, a reply of exactly 18 bytes marks success.
					if ( readed == 18 )
					{
						DetectedBoudrateIndex = i;
						Configuration.Current.SerialSpeed = oldSpeed;

						this.Invoke( showMessage, new object[] { "Boudrate detected as " + BoudrateConst.BoudrateName[i], MessageBoxIcon.Information } );
						this.Invoke( new MethodInvoker( ( ) => DialogResult = DialogResult.OK ) );

						return;
					}
				}

				// nothing was detected
				Configuration.Current.SerialSpeed = oldSpeed;
				this.Invoke( showMessage, new object[] { "Can't detect boudrate", MessageBoxIcon.Information } );
				this.Invoke( updateInfo, new object[] { "" } );

				this.Invoke( new MethodInvoker( ( ) => DialogResult = DialogResult.OK ) );
			}
			catch ( Exception exception )
			{
				// also when Escape aborted the scan
				Connection.Close( );
				Configuration.Current.SerialSpeed = oldSpeed;
				this.Invoke( showMessage, new object[] { exception.Message, MessageBoxIcon.Error } );

				this.Invoke( new MethodInvoker( ( ) => DialogResult = DialogResult.Cancel ) );
			}
		}
		#endregion

		private void BoudrateDetection_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if ( e.KeyCode == Keys.Escape )
				workerThread.Abort( );
		}
	}
}
