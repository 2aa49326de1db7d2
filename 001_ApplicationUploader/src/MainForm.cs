/*
 * Uploads a compiled project folder to a device over the shared Connection. The folder comes from
 * the first command-line argument, which hides the manual panel and starts at once, or from Browse
 * and UPLOAD. buttonUpdate_Click reads Communication.cnf and starts a worker thread running
 * download. download opens the port and calls downloadDevice once per marked device in BACnet/IP
 * mode, or once otherwise. downloadDevice identifies the device, checks project.inf, then sends
 * each file through downloadFile, downloadPNG and downloadMD5 in a fixed order. The worker touches
 * controls only through Invoke with the delegate fields set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Communication;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;

namespace ApplicationUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Filled by downloadDevice from the identify reply and read by downloadFile to pick the
        /// chunk framing, so it must be set before any downloadFile call.
        /// </summary>
        private string deviceName;

        /// <summary>
        /// The delegate fields are created once in the constructor so the worker thread can pass
        /// them to Invoke and have the matching method run on the window's thread.
        /// </summary>
        UpdateLog updateLogInvoke;
        delegate void UpdateLog(string text);

        UpdateLogBelt updateLogBeltInvoke;
        delegate void UpdateLogBelt(string text);

        SetTotalLabel setTotalLabelInvoke;
        delegate void SetTotalLabel(string text);

        ShowTotalProgress showTotalProgressInvoke;
        delegate void ShowTotalProgress(int p);

        SetLabel setLabelInvoke;
        delegate void SetLabel(string text);

        ShowProgress showProgressInvoke;
        delegate void ShowProgress(int p);

        /// <summary>
        /// Used for every message box the worker raises; showMessage also decides whether the form
        /// closes afterwards.
        /// </summary>
        ShowMessage showMessageInvoke;
        delegate void ShowMessage(string text, string name, MessageBoxButtons mbb, MessageBoxIcon mbi);

        /// <summary>
        /// The worker running download; buttonUpdate_Click checks it to refuse a second start, and
        /// MainForm_FormClosing aborts it if it is still alive.
        /// </summary>
        Thread thread;
        /// <summary>
        /// Holds the button pressed in the last box shown by showMessage.
        /// </summary>
        DialogResult dialogResult;

        /// <summary>
        /// Arguments: args[0] is the project folder, args[1] equal to "1" ticks HMI-only upload,
        /// and args[2] equal to "1" ticks restoring settings after upload.
        /// </summary>
        public MainForm(string[] args)
        {
            InitializeComponent();

            updateLogInvoke = new UpdateLog(printLog);
            updateLogBeltInvoke = new UpdateLogBelt(printLogBelt);
            setTotalLabelInvoke = new SetTotalLabel(setTotalLabel);
            showTotalProgressInvoke = new ShowTotalProgress(showTotalProgress);
            setLabelInvoke = new SetLabel(setLabel);
            showProgressInvoke = new ShowProgress(showProgress);
            showMessageInvoke = new ShowMessage(showMessage);

            // Only a non-empty first argument switches the form to automatic mode; later arguments
            // are read only when the first one is present.
            if (args != null && args.Length > 0 && args[0].Length > 0)
            {
                textBoxPath.Text = args[0];

                // Surrounding quotes are removed one at a time, so "\"dir\"" becomes "dir" and
                // then "dir\".
                if (textBoxPath.Text[0] == '"')
                {
                    textBoxPath.Text = textBoxPath.Text.Substring(1);
                }

                if (textBoxPath.Text[textBoxPath.Text.Length - 1] == '"')
                {
                    textBoxPath.Text = textBoxPath.Text.Substring(0, textBoxPath.Text.Length - 1);
                }

                // File names such as "project" and "project.inf" are appended straight to this
                // text, so it must end with a backslash.
                if (textBoxPath.Text[textBoxPath.Text.Length - 1] != '\\')
                {
                    textBoxPath.Text += "\\";
                }

                if (args.Length >= 2)
                {
                    if (args[1] == "1")
                    {
                        checkBoxHMIOnly.Checked = true;
                    }

                    if (args.Length >= 3)
                    {
                        if (args[2] == "1")
                        {
                            checkBoxRestore.Checked = true;
                        }
                    }
                }
            }

            // With no path the manual panel is shown and the user starts the upload; with a path
            // the panel is hidden and the upload starts from the constructor, before the window
            // handle exists, which is why download waits for Created before its first Invoke.
            if (textBoxPath.Text == "")
            {
                Height = panelManual.Height + panelUpdate.Height + 40;
            }
            else
            {
                panelManual.Visible = false;
                Height = panelUpdate.Height + 40;
                buttonUpdate_Click(null, null);
            }
        }

        /// <summary>
        /// Also called directly, with null arguments, by showMessage and buttonCancel_Click. It
        /// stops the worker if it is running and closes the shared Connection in every case.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (thread != null && thread.IsAlive)
            {
                thread.Abort();
            }

            Connection.Close();
        }

        /// <summary>
        /// The chosen folder gets a trailing backslash for the same reason the command-line path
        /// does.
        /// </summary>
        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.Description = "Please choose application files directory";
            folderBrowserDialog.SelectedPath = Environment.CurrentDirectory;

            if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
            {
                textBoxPath.Text = folderBrowserDialog.SelectedPath + @"\";
            }

            folderBrowserDialog.Dispose();
        }

        /// <summary>
        /// Runs on the window's thread through updateLogInvoke; selecting the last character and
        /// scrolling to the caret keeps the newest log text in view.
        /// </summary>
        private void printLog(string text)
        {
            textBoxLog.Text += text;
            textBoxLog.Select(textBoxLog.Text.Length - 1, 1);
            textBoxLog.ScrollToCaret();
        }

        /// <summary>
        /// Shows only the latest status line in the label above the progress bars, while printLog
        /// keeps the full history.
        /// </summary>
        private void printLogBelt(string text)
        {
            labelLog.Text = text;
        }

        private void setLabel(string text)
        {
            label.Text = text;
        }

        /// <summary>
        /// Receives step numbers 0 to 7 from downloadDevice, which match the designer's Maximum of
        /// 7 for this bar.
        /// </summary>
        private void showTotalProgress(int p)
        {
            progressBarTotal.Value = p;
        }

        private void setTotalLabel(string text)
        {
            labelTotal.Text = text;
        }

        /// <summary>
        /// Receives a percentage from downloadFile and downloadPNG; this bar keeps the default
        /// Maximum of 100.
        /// </summary>
        private void showProgress(int p)
        {
            progressBar.Value = p;
        }

        /// <summary>
        /// The form closes and disposes after the box when any of these holds: a Yes/No box is not
        /// answered Yes in automatic mode, the icon is Asterisk, or any other box is shown in
        /// automatic mode. MessageBoxIcon.Information has the same value as Asterisk, so the final
        /// "Software upload finished" message closes the form even in manual mode, while error
        /// boxes in manual mode leave it open for another try.
        /// </summary>
        private void showMessage(string text, string name, MessageBoxButtons mbb, MessageBoxIcon mbi)
        {
            labelLog.Text = "";

            dialogResult = MessageBox.Show(this, text, name, mbb, mbi);
            if ((mbb == MessageBoxButtons.YesNo && dialogResult != DialogResult.Yes && !panelManual.Visible) || mbi == MessageBoxIcon.Asterisk || (mbb != MessageBoxButtons.YesNo && !panelManual.Visible))
            {
                MainForm_FormClosing(null, null);
                Dispose(true);
            }
        }

        /// <summary>
        /// Also reachable with Enter, because the designer makes buttonUpdate the form's
        /// AcceptButton.
        /// </summary>
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            // one upload at a time: the connection is shared
            if (thread != null && thread.IsAlive)
                return;

            // The configuration is read again on every start, so changes saved by the
            // communication settings tool take effect at the next upload.
            textBoxLog.Text = "";

            try
            {
                Configuration.readConfiguration(Application.StartupPath + @"\Communication.cnf");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A configuration that cannot be read disposes the whole form, in manual mode as
                // well.
                Dispose(true);
                return;
            }

            // The thread is a foreground thread, which MainForm_FormClosing aborts when the form
            // closes.
            ThreadStart threadStart = new ThreadStart(download);
            thread = new Thread(threadStart);
            thread.Start();
        }

		/// <summary>
		/// Sends one file to the device and returns a code: 0 done, 1 file empty, 2 neither the
		/// .bin nor the .hex file opens, 3 the upload-mode request or the stored password failed
		/// three times, 4 the password typed in the dialog was refused three times, 5 the data
		/// transfer broke on three whole-file passes. Each pass opens the file, requests the mode
		/// named by command, handles a password demand, then streams the file in chunks of up to
		/// 256 bytes.
		/// </summary>
		private byte downloadFile( string file, byte command )
		{
			// Counts whole-file passes that broke off mid-transfer; any complete pass resets it
			// and ends the outer loop.
			int tries = 0;
			// Passed to every Send and Receive and incremented after each exchange; as a byte it
			// wraps from 255 back to 0.
			byte counter = 0;
			// kept over the passes, in which the dialog is not shown again
			String strPassword = "";
			do
			{
				FileStream fs = null;
				FileInfo fi;
				try
				{
					// The .bin file is preferred; the .hex file is tried only when the .bin one
					// cannot be opened, and fi always describes the file that was opened.
					fs = new FileStream( file + ".bin", FileMode.Open, FileAccess.Read );
					fi = new FileInfo( file + ".bin" );
				}
				catch( Exception )
				{
					try
					{
						fs = new FileStream( file + ".hex", FileMode.Open, FileAccess.Read );
						fi = new FileInfo( file + ".hex" );
					}
					catch( Exception )
					{
						if( fs != null )
							fs.Close();
						return 2;
					}
				}
				// An empty file returns 1 before any frame is sent, so the device is not put into
				// upload mode.
				if( fi.Length == 0 )
				{
					fs.Close();
					return 1;
				}
				int n;
				// Receive writes the reply into sendBuffer, so the header bytes are set again
				// before every attempt.
				byte[] buffer = new byte[ 2048 ];
				byte[] sendBuffer = new byte[ 2048 ];
				int size, i;
				int tr = 0;
				byte seq = 0;
				// The mode request is a 3-byte frame. A 3-byte reply whose second byte is below
				// 0x80 is accepted. A 3-byte reply with the second byte above 0x80 and error byte
				// 4 starts the password exchange. Anything else counts as a failed try.
				do
				{
					sendBuffer[ 0 ] = Configuration.Current.DeviceAddr;
					sendBuffer[ 1 ] = 0x7F;
					sendBuffer[ 2 ] = command;
					try
					{
						Connection.Send( sendBuffer, 3, counter );
						size = Connection.Receive( ref sendBuffer, counter );
					}
					catch( Exception )
					{
						size = 0;
					}
					counter++;
					if( size != 3 || ( sendBuffer[ 1 ] >= 0x80 && sendBuffer[ 2 ] != 4 ) )
						tr++;
					else if( sendBuffer[ 1 ] > 0x80 && sendBuffer[ 2 ] == 4 )
					{
						// need password
						tr++;
						// The password stored in the configuration is tried first, cut to 8 bytes
						// or padded with zeros to 8, giving an 11-byte frame. Storing it in
						// strPassword lets later passes reuse it without showing the dialog.
						if( Configuration.Current.SoftPassProt )
						{
							int tr0 = 0;
							do
							{
								sendBuffer[ 0 ] = Configuration.Current.DeviceAddr;
								sendBuffer[ 1 ] = 0x7F;
								sendBuffer[ 2 ] = 0x0F;
								for( i = 0; i < Configuration.Current.SoftPassword.Length && i < 8; i++ )
									sendBuffer[ i + 3 ] = ( byte )Configuration.Current.SoftPassword[ i ];
								strPassword = Configuration.Current.SoftPassword;
								for( ; i < 8; i++ )
									sendBuffer[ i + 3 ] = 0;
								try
								{
									Connection.Send( sendBuffer, 11, counter );
									size = Connection.Receive( ref sendBuffer, counter );
								}
								catch( Exception )
								{
									size = 0;
								}
								counter++;
								// a refusal (error 4 or 3) ends these tries: the dialog below asks
								if( size == 3 && ( sendBuffer[ 1 ] < 0x80 || sendBuffer[ 2 ] == 4 || sendBuffer[ 2 ] == 3 ) )
									tr0 = 0;
								else
									tr0++;
							}
							while( tr0 > 0 && tr0 < 3 );
							// Three answers that were neither an acceptance nor a refusal end the
							// upload with code 3.
							if( tr0 >= 3 )
							{
								fs.Close();
								return 3;
							}
						}
						// When password protection is off, size and sendBuffer still hold the mode
						// reply with error 4, so the user is asked straight away; when it is on,
						// the dialog appears only if the stored password was refused with error 4
						// or 3.
						if( size == 3 && sendBuffer[ 1 ] > 0x80 && ( sendBuffer[ 2 ] == 4 || sendBuffer[ 2 ] == 3 ) )
						{
							if( tries == 0 )
							{
								// The dialog runs on the window's thread, as every other window of the
								// upload does.
								Invoke( ( MethodInvoker )delegate
								{
									SoftPass softPassForm = new SoftPass();
									softPassForm.ShowDialog();
									strPassword = softPassForm.GetPassword();
									softPassForm.Dispose();
								} );
							}
							// Only a 3-byte reply with the second byte below 0x80 accepts the
							// typed password. After acceptance, tr is still above zero, so the
							// outer loop sends the mode request again; password rounds count
							// toward the same three-try limit as plain failures.
							int tr0 = 0;
							do
							{
								sendBuffer[ 0 ] = Configuration.Current.DeviceAddr;
								sendBuffer[ 1 ] = 0x7F;
								sendBuffer[ 2 ] = 0x0F;
								for( i = 0; i < strPassword.Length && i < 8; i++ )
									sendBuffer[ i + 3 ] = ( byte )strPassword[ i ];
								for( ; i < 8; i++ )
									sendBuffer[ i + 3 ] = 0;
								try
								{
									Connection.Send( sendBuffer, 11, counter );
									size = Connection.Receive( ref sendBuffer, counter );
								}
								catch( Exception )
								{
									size = 0;
								}
								counter++;
								if( size == 3 && sendBuffer[ 1 ] < 0x80 )
									tr0 = 0;
								else
									tr0++;
							}
							while( tr0 > 0 && tr0 < 3 );
							if( tr0 >= 3 )
							{
								fs.Close();
								return 4;
							}
						}
					}
					else
						tr = 0;
				}
				while( tr > 0 && tr < 3 );
				// Three failed mode requests, including rounds spent on passwords, give code 3.
				if( tr >= 3 )
				{
					fs.Close();
					return 3;
				}
				// Data frames start with the address, 0x7F and 0x01. Devices whose name does not
				// start with ELP09, ELP07 or ELP10 also get a one-byte sequence number at index 3,
				// with the data from index 4. The other three families get the data from index 3.
				// For a 600-byte file in the first case, chunks are 256, 256 and 88 bytes with
				// sequence numbers 0, 1 and 2, and the frames are 260, 260 and 92 bytes long.
				n = 0;
				seq = 0;
				while( n < fi.Length )
				{
					sendBuffer[ 0 ] = Configuration.Current.DeviceAddr;
					sendBuffer[ 1 ] = 0x7F;
					sendBuffer[ 2 ] = 0x01;
					int nr, data_pos;
					// sequence number
					if( deviceName.Length < 5 ||
						( deviceName.Substring( 0, 5 ) != "ELP09" &&
						deviceName.Substring( 0, 5 ) != "ELP07" &&
						deviceName.Substring( 0, 5 ) != "ELP10" ) )
					{
						// seq is a byte, so after 256 chunks it wraps from 255 back to 0.
						sendBuffer[ 3 ] = seq++;
						nr = fs.Read( sendBuffer, 4, 256 );
						data_pos = 4 + nr;
					}
					else
					{
						nr = fs.Read( sendBuffer, 3, 256 );
						data_pos = 3 + nr;
					}
					int tries1 = 0;
					// A 3-byte reply with 0x7F as its second byte acknowledges the chunk. A 3-byte
					// reply of 0xFF, 0xFF resends the same chunk. Any other reply resends for most
					// devices but ends the pass at once for ELP09, ELP07 and ELP10.
					do
					{
						try
						{
							Connection.Send( sendBuffer, data_pos, counter );
							size = Connection.Receive( ref buffer, counter );
						}
						catch( Exception )
						{
							size = 0;
						}
						counter++;
						if( size == 3 && buffer[ 1 ] == 0x7F )
							tries1 = 0;
						else if( size == 3 && buffer[ 1 ] == 0xFF && buffer[ 2 ] == 0xFF )
							tries1++;
						else if( deviceName.Length >= 5 &&
						   ( deviceName.Substring( 0, 5 ) == "ELP09" ||
							deviceName.Substring( 0, 5 ) == "ELP07" ||
							deviceName.Substring( 0, 5 ) == "ELP10" ) )
							tries1 = 3;
						else
							tries1++;
					}
					while( tries1 > 0 && tries1 < 3 );
					// Three failures on one chunk abandon the pass. The next pass reopens the file
					// and sends the mode request again, starting from the first byte.
					if( tries1 >= 3 )
					{
						tries++;
						break;
					}
					n += nr;
					// n * 100 is computed as a long because fi.Length is a long; after the first
					// 256 bytes of a 600-byte file the bar shows 25600 / 600 = 42.
					Invoke( showProgressInvoke, ( int )( n * 100 / fi.Length ) );
				}
				fs.Close();
				if( n >= fi.Length )
					tries = 0;
			} while( tries > 0 && tries < 3 );
			// Only the third broken pass gets here; any pass that finishes sets tries to 0 first.
			if( tries >= 3 )
				return 5;
			return 0;
        }

        /// <summary>
        /// Sends the image file without a mode request or password, with command 0x0B. Each frame
        /// carries the file offset as a 4-byte little-endian address at indexes 3 to 6 and up to
        /// 256 data bytes from index 7. Returns 0 done, 1 empty file, 2 no .bin or .hex file, or 5
        /// after three broken passes.
        /// </summary>
        private byte downloadPNG(string file)
        {
            int tries = 0;
            byte counter = 0;
            do
            {
                FileStream fs = null;
                FileInfo fi;
                try
                {
                    fs = new FileStream(file + ".bin", FileMode.Open, FileAccess.Read);
                    fi = new FileInfo(file + ".bin");
                }
                catch (Exception)
                {
                    try
                    {
                        fs = new FileStream(file + ".hex", FileMode.Open, FileAccess.Read);
                        fi = new FileInfo(file + ".hex");
                    }
					catch (Exception)
					{
						if (fs != null)
							fs.Close();
						return 2;
					}
                }
                if (fi.Length == 0)
                {
                    fs.Close();
                    return 1;
                }
                int n;
				byte[] buffer = new byte[2048];
				byte[] sendBuffer = new byte[2048];
                n = 0;
                int size;
				// Declared inside the pass loop, so a restarted pass sends the file again from
				// offset 0.
				uint address = 0;
				while (n < fi.Length)
				{
					sendBuffer[0] = Configuration.Current.DeviceAddr;
					sendBuffer[1] = 0x7F;
					sendBuffer[2] = 0x0B;
					// The second chunk starts at offset 256, sent as the bytes 0x00, 0x01, 0x00,
					// 0x00.
					sendBuffer[3] = (byte)address;
					sendBuffer[4] = (byte)(address >> 8);
					sendBuffer[5] = (byte)(address >> 16);
					sendBuffer[6] = (byte)(address >> 24);
					int nr = fs.Read(sendBuffer, 7, 256);
					int data_pos = 7 + nr;
					int tries1 = 0;
					do
					{
						try
						{
							Connection.Send(sendBuffer, data_pos, counter);
							size = Connection.Receive(ref buffer, counter);
						}
						catch (Exception)
						{
							size = 0;
						}
						counter++;
						// A chunk counts as received only when the 7-byte reply echoes the same
						// address. A 3-byte reply with 255 as its second byte resends the chunk,
						// and any other reply abandons the pass at once.
						if (size == 7 && buffer[1] == 0x7F && address == (uint)(buffer[3] | (buffer[4] << 8) | (buffer[5] << 16) | (buffer[6] << 24)))
							tries1 = 0;
						else if (size == 3 && (buffer[1] == 255))
							tries1++;
						else
							tries1 = 3;
					}
					while (tries1 > 0 && tries1 < 3);
					if (tries1 >= 3)
					{
						tries++;
						break;
					}
					n += nr;
					address += (uint)nr;
					Invoke(showProgressInvoke, (int)(n * 100 / fi.Length));
				}
				fs.Close();
				if (n >= fi.Length)
					tries = 0;
			} while (tries > 0 && tries < 3);
			if (tries >= 3)
				return 5;
			return 0;
		}

		/// <summary>
		/// Sends the MD5 hash and length of a file in one 23-byte frame for the given command. It
		/// returns 0 when acknowledged, 2 when neither the .bin nor the .hex file opens, and 5 when
		/// the device does not acknowledge. Unlike downloadFile there is no empty-file check and no
		/// whole-file retry.
		/// </summary>
		private byte downloadMD5(string file, byte command)
		{
			FileStream fs = null;
			FileInfo fi;
			byte[] md5 = new byte[16];
			try
			{
				fs = File.OpenRead(file + ".bin");
				fi = new FileInfo(file + ".bin");
			}
			catch (Exception)
			{
				try
				{
					fs = File.OpenRead(file + ".hex");
					fi = new FileInfo(file + ".hex");
				}
				catch (Exception)
				{
					if (fs != null)
						fs.Close();
					return 2;
				}
			}
			try
			{
				MD5 md5Object = MD5.Create();
				// ComputeHash reads the stream to its end, so the hash covers the whole file.
				md5 = md5Object.ComputeHash(fs);
				fs.Close();
			}
			catch(Exception)
			{
			}
			byte[] buffer = new byte[2048];
			byte[] sendBuffer = new byte[2048];
			sendBuffer[0] = Configuration.Current.DeviceAddr;
			sendBuffer[1] = 0x7F;
			sendBuffer[2] = command;
			// The 16 hash bytes take indexes 3 to 18, followed by the length.
			md5.CopyTo(sendBuffer, 3);
			// The length is sent as 4 bytes, low byte first: 70000 bytes (0x00011170) become 0x70,
			// 0x11, 0x01, 0x00. Only the low 32 bits of the length are sent.
			sendBuffer[19] = (byte)fi.Length;
			sendBuffer[20] = (byte)(fi.Length >> 8);
			sendBuffer[21] = (byte)(fi.Length >> 16);
			sendBuffer[22] = (byte)(fi.Length >> 24);
			int size;
			byte counter = 0;
			int tries1 = 0;
			do
			{
				try
				{
					Connection.Send(sendBuffer, 23, counter);
					size = Connection.Receive(ref buffer, counter);
				}
				catch (Exception)
				{
					size = 0;
				}
				counter++;
				// A 3-byte reply with 0xFF as its second byte is retried, up to three tries in
				// all; any other reply except a 3-byte acknowledgement with 0x7F ends the send
				// with code 5.
				if (size == 3 && buffer[1] == 0x7F)
					tries1 = 0;
				else if (size == 3 && buffer[1] == 0xFF)
					tries1++;
				else
					tries1 = 3;
			}
			while (tries1 > 0 && tries1 < 3);
			if (tries1 != 0)
				return 5;
			return 0;
		}

		/// <summary>
		/// Puts the tens digit in the high nibble and the units digit in the low one, so 59 becomes
		/// 0x59. It fits values 0 to 99, which is why the year is reduced modulo 100.
		/// </summary>
		private byte toBCD( byte val )
		{
			return ( byte )( ( ( byte )( val / 10 << 4 ) ) | ( ( byte )( val % 10 ) ) );
		}

		/// <summary>
		/// Runs the full sequence for the current device and returns false after the first fatal
		/// step, mostly after showing an error box. A failed clock sync or restore does not change
		/// the result, and an exception anywhere returns false without a message.
		/// </summary>
		private bool downloadDevice()
		{
			byte[] recvBuffer = new byte[ 2048 ];
			int size, tries;
			byte counter = 0;
			recvBuffer[ 0 ] = Configuration.Current.DeviceAddr;
			recvBuffer[ 1 ] = 0x11;
			tries = 0;
			do
			{
				try
				{
					Connection.Send( recvBuffer, 2, counter );
					// Identify request: the address plus 0x11. It is accepted only as an 18-byte
					// reply from the same address with a function byte of at most 0x80.
					size = Connection.Receive( ref recvBuffer, counter );
				}
				catch( Exception )
				{
					size = 0;
				}
				counter++;
				if( size == 18 && recvBuffer[ 0 ] == Configuration.Current.DeviceAddr && recvBuffer[ 1 ] <= 0x80 )
					tries = 0;
				else
					tries++;
			}
			while( tries > 0 && tries < 3 );
			if( tries > 0 )
			{
				Connection.Close();
				Invoke( showMessageInvoke, "Can't connect to device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return false;
			}
			deviceName = "";
			// The name is read from reply bytes 7 to 17 and stops at the first 0 or 0xFF byte, so
			// it is at most 11 characters.
			for( int i = 0; i < 11; i++ )
			{
				if( recvBuffer[ i + 7 ] == 0 || recvBuffer[ i + 7 ] == 0xFF )
					break;
				deviceName += ( ( char )recvBuffer[ i + 7 ] ).ToString();
			}
			if( deviceName.Length == 0 )
			{
				Invoke( showMessageInvoke, "Device name is empty.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return false;
			}
			FileStream fs = null;
			try
			{
				Invoke( showTotalProgressInvoke, 0 );
				int i;
				String project = "";
				try
				{
					// Only the first line of project.inf is compared. A missing file leaves
					// project empty, which ends in the mismatch message.
					StreamReader projectReader = new StreamReader( textBoxPath.Text + "project.inf" );
					String line = projectReader.ReadLine();
					projectReader.Close();
					for( i = 0; i < line.Length; i++ )
						project += line[ i ];
				}
				catch( Exception )
				{
				}
				// The device name and the project line must match exactly and be at least 3
				// characters long.
				if( deviceName.Length < 3 || project.Length < 3 || deviceName != project )
				{
					Invoke( showMessageInvoke, "Connected device is different then project!\n\r" +
																"Connected device name: " + deviceName + "\n\r" +
																"\n\r" +
																"or \"project.inf\" file is missing.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
					return false;
				}
				Invoke( updateLogBeltInvoke, "Connected to " + deviceName );
				Invoke( updateLogInvoke, "Connected to " + deviceName + "\r\n" );
				// Holds the register values read before the upload: 4096 bytes, or 2048 registers
				// of two bytes each.
				byte[] bufferRestore = new byte[ 4096 ];
				int sizeRestore = 0;
				if( checkBoxRestore.Checked )
				{
					Invoke( setLabelInvoke, "Reading current settings" );
					Invoke( updateLogInvoke, "Reading current settings\r\n" );

					int position = 0;
					tries = 0;
					// Each read uses function 0x03 with a two-byte start register and a count of
					// 126. The data bytes from reply index 3 are stored at byte offset position *
					// 2. For 300 registers, reads start at 0, 126 and 252, and the last block of
					// 48 registers ends the loop, giving sizeRestore 600 if each reply holds only
					// its data after index 3.
					do
					{
						recvBuffer[ 0 ] = Configuration.Current.DeviceAddr;
						recvBuffer[ 1 ] = 0x03;
						recvBuffer[ 2 ] = ( byte )( position >> 8 );
						recvBuffer[ 3 ] = ( byte )position;
						recvBuffer[ 4 ] = 0;
						recvBuffer[ 5 ] = 126;
						try
						{
							Connection.Send( recvBuffer, 6, counter );
							size = Connection.Receive( ref recvBuffer, counter );
						}
						catch( Exception )
						{
							size = 0;
						}
						counter++;
						if( size < 4 || recvBuffer[ 1 ] >= 0x80 )
						{
							tries++;
							if( tries >= 3 )
							{
								Invoke( showMessageInvoke, "Can't read variables values from device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
								return false;
							}
							continue;
						}
						for( i = 0; i < size - 3; i++ )
						{
							// Data that would pass byte 4096 of the restore buffer stops the
							// upload instead of being cut off.
							if( ( position * 2 + i ) < 4096 )
								bufferRestore[ position * 2 + i ] = recvBuffer[ i + 3 ];
							else
							{
								Invoke( showMessageInvoke, "Can't read variables values from device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
								return false;
							}
						}
						sizeRestore += size - 3;
						// Reading stops after the first block shorter than 126 registers, i.e.
						// when the byte count is not 252. A failed read is sent again.
						position += 126;
					}
					while( size < 3 || recvBuffer[ 1 ] >= 0x80 || recvBuffer[ 2 ] / 2 == 126 );
				}
				// The refresh interval is set only for names outside the ELP07, ELP09 and ELP10
				// families and only when the communication mode is not Local.
				if( deviceName.Length < 5 ||
				( deviceName.Substring( 0, 5 ) != "ELP07" && deviceName.Substring( 0, 5 ) != "ELP09" && deviceName.Substring( 0, 5 ) != "ELP10" ) )
					if( Configuration.Current.ComMode != ComModeType.Local )
						Connection.SetInterval( 5 ); // set device refresh interval

				// With HMI-only ticked, the program, default values and alarms are skipped, along
				// with the command that finishes the program upload.
				if( !checkBoxHMIOnly.Checked )
				{
					// download program
					Invoke( setLabelInvoke, "Program uploading..." );
					Invoke( updateLogInvoke, "Program uploading...\r\n" );
					tries = downloadFile( textBoxPath.Text + "project", 0 );
					switch( tries )
					{
						case 2:
							Invoke( showMessageInvoke, "Can't find compiled program!\nPlease compile project first.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
						case 3:
							Invoke( showMessageInvoke, "Can't set software upload mode on device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
						case 4:
							Invoke( showMessageInvoke, "Can't set software upload mode on device!\nProbably password is incorrect.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
						case 5:
							Invoke( showMessageInvoke, "Program upload error!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
					}
					// Here an empty program file (code 1) also stops the upload, without a message
					// because code 1 has no case. The later steps test tries > 1, so an empty file
					// there is skipped quietly.
					if( tries > 0 )
						return false;

					// download default values
					Invoke( showTotalProgressInvoke, 1 );
					Invoke( showProgressInvoke, 0 );
					Invoke( setLabelInvoke, "Default values uploading..." );
					Invoke( updateLogInvoke, "Default values uploading...\r\n" );
					tries = downloadFile( textBoxPath.Text + "regsdefvals", 2 );
					switch( tries )
					{
						case 2:
							Invoke( showMessageInvoke, "Can't find default values file!\nPlease compile project first.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
						case 3:
						case 4:
							Invoke( showMessageInvoke, "Can't set default values upload mode on device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
						case 5:
							Invoke( showMessageInvoke, "Default values upload error!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
					}
					if( tries > 1 )
						return false;

					// download alarms
					Invoke( showTotalProgressInvoke, 2 );
					Invoke( showProgressInvoke, 0 );
					Invoke( setLabelInvoke, "Alarms uploading..." );
					Invoke( updateLogInvoke, "Alarms uploading...\r\n" );
					tries = downloadFile( textBoxPath.Text + "alarms", 3 );
					switch( tries )
					{
						case 2:
							Invoke( showMessageInvoke, "Can't find alarm file!\nPlease compile project first.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
						case 3:
						case 4:
							Invoke( showMessageInvoke, "Can't set alarms upload mode on device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
						case 5:
							Invoke( showMessageInvoke, "Alarms upload error!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
					}
					if( tries > 1 )
						return false;

					// Command 0x04 closes the program stage after the program, default values and
					// alarms are sent; it needs a 3-byte reply with the second byte below 0x80.
					do
					{
						// finish program uploading
						recvBuffer[ 0 ] = Configuration.Current.DeviceAddr;
						recvBuffer[ 1 ] = 0x7F;
						recvBuffer[ 2 ] = 0x04;
						try
						{
							Connection.Send( recvBuffer, 3, counter );
							size = Connection.Receive( ref recvBuffer, counter );
						}
						catch( Exception )
						{
							size = 0;
						}
						counter++;
						if( size == 3 && recvBuffer[ 1 ] < 0x80 )
							tries = 0;
						else
							tries++;
					}
					while( tries > 0 && tries < 3 );
					if( tries >= 3 )
					{
						Invoke( showMessageInvoke, "Can't finish program uploading!\nPlease try again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						return false;
					}
				}
				Invoke( showTotalProgressInvoke, 3 );
				Invoke( showProgressInvoke, 0 );
				Invoke( setLabelInvoke, "Variables description uploading..." );
				Invoke( updateLogInvoke, "Variables description uploading...\r\n" );
				tries = downloadFile( textBoxPath.Text + "regsdescr", 5 );
				switch( tries )
				{
					case 2:
						Invoke( showMessageInvoke, "Can't find variables desription file!\nPlease compile project first.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						break;
					case 3:
						Invoke( showMessageInvoke, "Can't set variables descriptions upload mode on device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						break;
					case 4:
						Invoke( showMessageInvoke, "Can't set variables descriptions upload mode on device!\nProbably password is incorrect.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						break;
					case 5:
						Invoke( showMessageInvoke, "Variables descriptions upload error!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						break;
				}
				if( tries > 1 )
					return false;

				// The finish command for the descriptions, 0x06, is sent only if the file was
				// actually sent, not when it was empty.
				if( tries == 0 )
				{
					tries = 0;
					do
					{
						// finish variable description uploading
						recvBuffer[ 0 ] = Configuration.Current.DeviceAddr;
						recvBuffer[ 1 ] = 0x7F;
						recvBuffer[ 2 ] = 0x06;
						try
						{
							Connection.Send( recvBuffer, 3, counter );
							size = Connection.Receive( ref recvBuffer, counter );
						}
						catch( Exception )
						{
							size = 0;
						}
						counter++;
						if( size == 3 && recvBuffer[ 1 ] < 0x80 )
							tries = 0;
						else
							tries++;
					}
					while( tries > 0 && tries < 3 );
					if( tries >= 3 )
					{
						Invoke( showMessageInvoke, "Can't finish variables descriptions uploading!\nPlease try again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						return false;
					}
				}

				// menu control
				Invoke( showTotalProgressInvoke, 4 );
				Invoke( showProgressInvoke, 0 );
				Invoke( setLabelInvoke, "HMI menu uploading" );
				Invoke( updateLogInvoke, "HMI menu uploading...\r\n" );
				tries = downloadFile( textBoxPath.Text + "menuctrl", 7 );
				switch( tries )
				{
					case 2:
						Invoke( showMessageInvoke, "Can't find menu file!\nPlease compile project first.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						break;
					case 3:
					case 4:
						Invoke( showMessageInvoke, "Can't set menu upload mode on device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						break;
					case 5:
						Invoke( showMessageInvoke, "Menu upload error!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						break;
				}
				if( tries > 1 )
					return false;

				// The finish command for the menu, 0x08, is likewise skipped when menuctrl was
				// empty.
				if( tries == 0 )
				{
					tries = 0;
					do
					{
						// finish menu uploading
						recvBuffer[ 0 ] = Configuration.Current.DeviceAddr;
						recvBuffer[ 1 ] = 0x7F;
						recvBuffer[ 2 ] = 0x08;
						try
						{
							Connection.Send( recvBuffer, 3, counter );
							size = Connection.Receive( ref recvBuffer, counter );
						}
						catch( Exception )
						{
							size = 0;
						}
						counter++;
						if( size == 3 && recvBuffer[ 1 ] < 0x80 )
							tries = 0;
						else
							tries++;
					}
					while( tries > 0 && tries < 3 );
					if( tries >= 3 )
					{
						Invoke( showMessageInvoke, "Can't finish HMI menu uploading!\nPlease try again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						return false;
					}
				}

				Invoke( showTotalProgressInvoke, 5 );

				// bacnet
				FileInfo fiBacnet = null;
				// The BACnet file is optional: the stream is opened only to learn whether a
				// non-empty file exists, closed again, and reopened by downloadFile. That is why
				// code 2 has no case below.
				try
				{
					fs = new FileStream( textBoxPath.Text + "bacnetconf.bin", FileMode.Open, FileAccess.Read );
					fiBacnet = new FileInfo( textBoxPath.Text + "bacnetconf.bin" );
				}
				catch( Exception )
				{
					try
					{
						fs = new FileStream( textBoxPath.Text + "bacnetconf.hex", FileMode.Open, FileAccess.Read );
						fiBacnet = new FileInfo( textBoxPath.Text + "bacnetconf.hex" );
					}
					catch( Exception )
					{
					}
				}
				if( fs != null )
					fs.Close();
				if( fiBacnet != null && fiBacnet.Length > 0 )
				{
					Invoke( showProgressInvoke, 0 );
					Invoke( setLabelInvoke, "BACnet objects uploading..." );
					Invoke( updateLogInvoke, "BACnet objects uploading...\r\n" );
					// download bacnet objects
					tries = downloadFile( textBoxPath.Text + "bacnetconf", 9 );
					switch( tries )
					{
						case 3:
						case 4:
							Invoke( showMessageInvoke, "Can't set BACnet objects upload mode on device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
						case 5:
							Invoke( showMessageInvoke, "BACnet objects upload error!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
							break;
					}
					if( tries > 1 )
						return false;

					do
					{
						// finish bacnet objects uploading
						recvBuffer[ 0 ] = Configuration.Current.DeviceAddr;
						recvBuffer[ 1 ] = 0x7F;
						recvBuffer[ 2 ] = 0x0A;
						try
						{
							Connection.Send( recvBuffer, 3, counter );
							size = Connection.Receive( ref recvBuffer, counter );
						}
						catch( Exception )
						{
							size = 0;
						}
						counter++;
						if( size == 3 && recvBuffer[ 1 ] < 0x80 )
							tries = 0;
						else
							tries++;
					}
					while( tries > 0 && tries < 3 );
					if( tries >= 3 )
					{
						Invoke( showMessageInvoke, "Can't finish uploading!\nPlease try again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						return false;
					}
				}
				Invoke( showTotalProgressInvoke, 6 );

				// After the files, the stored password is written to the device with command 0x0E,
				// in the same 8-byte zero-padded form used in downloadFile.
				if( Configuration.Current.SoftPassProt )
				{
					do
					{
						// set password
						recvBuffer[ 0 ] = Configuration.Current.DeviceAddr;
						recvBuffer[ 1 ] = 0x7F;
						recvBuffer[ 2 ] = 0x0E;
						for( i = 0; i < Configuration.Current.SoftPassword.Length && i < 8; i++ )
							recvBuffer[ i + 3 ] = ( byte )Configuration.Current.SoftPassword[ i ];
						for( ; i < 8; i++ )
							recvBuffer[ i + 3 ] = 0;
						try
						{
							Connection.Send( recvBuffer, 11, counter );
							size = Connection.Receive( ref recvBuffer, counter );
						}
						catch( Exception )
						{
							size = 0;
						}
						counter++;
						if( size == 3 && recvBuffer[ 1 ] < 0x80 )
							tries = 0;
						else
							tries++;
					}
					while( tries > 0 && tries < 3 );
					if( tries >= 3 )
					{
						if( fs != null )
							fs.Close();
						Invoke( showMessageInvoke, "Password set error!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
						return false;
					}
				}

				Invoke( setLabelInvoke, "Set PLC application version..." );
				Invoke( updateLogInvoke, "Set PLC application version...\r\n" );
				try
				{
					fs = new FileStream( textBoxPath.Text + "version.bin", FileMode.Open, FileAccess.Read );
				}
				catch( Exception )
				{
					try
					{
						fs = new FileStream( textBoxPath.Text + "version.hex", FileMode.Open, FileAccess.Read );
					}
					catch( Exception )
					{
						if( fs != null )
							fs.Close();
						fs = null;
					}
				}
				// The first 16 bytes of version.bin or version.hex are sent with function 125.
				// Without either file, 16 zero bytes are sent. A 2-byte reply echoing 125 is
				// accepted.
				byte[] PLCVersion = new byte[ 16 ];
				if( fs != null )
				{
					fs.Read( PLCVersion, 0, 16 );
					fs.Close();
				}
				else
				{
					for( i = 0; i < 16; i++ )
						PLCVersion[ i ] = 0;
				}
				do
				{
					recvBuffer[ 0 ] = Configuration.Current.DeviceAddr;
					recvBuffer[ 1 ] = 125;
					for( i = 0; i < 16; i++ )
						recvBuffer[ 2 + i ] = PLCVersion[ i ];
					try
					{
						Connection.Send( recvBuffer, 18, counter );
						size = Connection.Receive( ref recvBuffer, counter );
					}
					catch( Exception )
					{
						size = 0;
					}
					counter++;
					if( size == 2 && recvBuffer[ 1 ] == 125 )
						tries = 0;
					else
						tries++;
				}
				while( tries > 0 && tries < 3 );
				if( tries >= 3 )
				{
					Invoke( showMessageInvoke, "Can't set software version info!\nPlease try again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
					return false;
				}

				// Command 0x3F, 0x93 asks for the hash of the device's images. A 23-byte reply
				// carries it at indexes 3 to 18. A 3-byte error reply ends the query at once with
				// tries set to 3.
				tries = 0;
				do
				{
					recvBuffer[ 0 ] = Configuration.Current.DeviceAddr;
					recvBuffer[ 1 ] = 0x3F;
					recvBuffer[ 2 ] = 0x93;
					try
					{
						Connection.Send( recvBuffer, 3, counter );
						size = Connection.Receive( ref recvBuffer, counter );
					}
					catch( Exception )
					{
						size = 0;
					}
					counter++;
					if( size == 3 && recvBuffer[ 1 ] > 0x80 )
						tries = 3;
					else if( size == 23 && recvBuffer[ 1 ] == 0x3F )
						tries = 0;
					else
						tries++;
				}
				while( tries > 0 && tries < 3 );
				// i starts at 0, so a failed query counts as a mismatch and the images are sent;
				// only a match on all 16 bytes leaves i at 16 and skips the image upload.
				i = 0;
				if( tries == 0 )
				{
					byte[] md5 = new byte[ 16 ];
					try
					{
						fs = File.OpenRead( textBoxPath.Text + "pngimg.bin" );
						fiBacnet = new FileInfo( textBoxPath.Text + "pngimg.bin" );
					}
					catch( Exception )
					{
						try
						{
							fs = File.OpenRead( textBoxPath.Text + "pngimg.hex" );
							fiBacnet = new FileInfo( textBoxPath.Text + "pngimg.hex" );
						}
						catch( Exception )
						{
							if( fs != null )
								fs.Close();
						}
					}
					try
					{
						MD5 md5Object = MD5.Create();
						md5 = md5Object.ComputeHash( fs );
						fs.Close();
					}
					catch( Exception )
					{
					}
					for( i = 0; i < 16; i++ )
						if( recvBuffer[ 3 + i ] != md5[ i ] )
							break;
				}
				// After a mismatch, the images are sent only if pngimg.bin or pngimg.hex exists
				// and is not empty. Their hash is then sent with command 19, but only when tries
				// ended at 0.
				if( i != 16 )
				{
					fiBacnet = null;
					try
					{
						fs = new FileStream( textBoxPath.Text + "pngimg.bin", FileMode.Open, FileAccess.Read );
						fiBacnet = new FileInfo( textBoxPath.Text + "pngimg.bin" );
					}
					catch( Exception )
					{
						try
						{
							fs = new FileStream( textBoxPath.Text + "pngimg.hex", FileMode.Open, FileAccess.Read );
							fiBacnet = new FileInfo( textBoxPath.Text + "pngimg.hex" );
						}
						catch( Exception )
						{
						}
					}
					if( fs != null )
						fs.Close();
					if( fiBacnet != null && fiBacnet.Length > 0 )
					{
						Invoke( showProgressInvoke, 0 );
						Invoke( setLabelInvoke, "PNG images uploading..." );
						Invoke( updateLogInvoke, "PNG images uploading...\r\n" );
						// download
						tries = downloadPNG( textBoxPath.Text + "pngimg" );
						switch( tries )
						{
							case 3:
							case 4:
								Invoke( showMessageInvoke, "Can't set PNG images upload mode on device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
								break;
							case 5:
								Invoke( showMessageInvoke, "PNG images upload error!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
								break;
						}
						if( tries > 1 )
							return false;
					}
					if (tries == 0)
					{
						downloadMD5(textBoxPath.Text + "pngimg", 19);
					}
				}
				// The hashes of alarms, regsdescr and menuctrl, with commands 16, 17 and 18, are
				// sent only when tries is 0 here. Their return codes are not checked.
				if (tries == 0)
				{
					downloadMD5(textBoxPath.Text + "alarms", 16);
					downloadMD5(textBoxPath.Text + "regsdescr", 17);
					downloadMD5(textBoxPath.Text + "menuctrl", 18);
				}
				Invoke( showTotalProgressInvoke, 7 );
				// synchronize PLC clock
				Invoke( setLabelInvoke, "Synchronize PLC clock..." );
				Invoke( updateLogInvoke, "Synchronize PLC clock...\r\n" );
				// Function 78 carries BCD hour, minute, second, a raw day of week (0 for Sunday,
				// as DayOfWeek numbers it), then BCD day, month and two-digit year. A 2-byte echo
				// of 78 is accepted. Failure is neither reported nor fatal.
				do
				{
					recvBuffer[ 0 ] = Configuration.Current.DeviceAddr;
					recvBuffer[ 1 ] = 78;
					DateTime now = DateTime.Now;
					recvBuffer[ 2 ] = toBCD( ( byte )now.Hour );
					recvBuffer[ 3 ] = toBCD( ( byte )now.Minute );
					recvBuffer[ 4 ] = toBCD( ( byte )now.Second );
					recvBuffer[ 5 ] = ( byte )now.DayOfWeek;
					recvBuffer[ 6 ] = toBCD( ( byte )now.Day );
					recvBuffer[ 7 ] = toBCD( ( byte )now.Month );
					recvBuffer[ 8 ] = toBCD( ( byte )( now.Year % 100 ) );
					try
					{
						Connection.Send( recvBuffer, 9, counter );
						size = Connection.Receive( ref recvBuffer, counter );
					}
					catch( Exception )
					{
						size = 0;
					}
					counter++;
					if( size == 2 && recvBuffer[ 1 ] == 78 )
						tries = 0;
					else
						tries++;
				}
				while( tries > 0 && tries < 3 );

				// After the countdown, the saved bytes are written back with function 0x10 in
				// blocks of 248 bytes (124 registers). Each frame holds a two-byte start register,
				// a register count and a byte count, then the data. For sizeRestore 600, the
				// blocks are 248, 248 and 104 bytes at registers 0, 124 and 248.
				if( checkBoxRestore.Checked )
				{
					// wait for restart
					for( i = 10; i >= 1; i-- )
					{
						Invoke( setLabelInvoke, "Wait for device restart... " + i.ToString() + "s" );
						Thread.Sleep( 1000 );
					}
					Invoke( setLabelInvoke, "Restore variables to device" );
					int position = 0;
					i = 0;
					tries = 0;
					while( i < sizeRestore )
					{
						int len = 248;
						if( ( sizeRestore - i ) < 248 )
							len = sizeRestore - i;
						recvBuffer[ 0 ] = Configuration.Current.DeviceAddr;
						recvBuffer[ 1 ] = 0x10;
						recvBuffer[ 2 ] = ( byte )( position >> 8 );
						recvBuffer[ 3 ] = ( byte )position;
						recvBuffer[ 4 ] = 0;
						recvBuffer[ 5 ] = ( byte )( len / 2 );
						recvBuffer[ 6 ] = ( byte )len;
						for( size = 0; size < len; size++ )
							recvBuffer[ size + 7 ] = bufferRestore[ position * 2 + size ];
						try
						{
							Connection.Send( recvBuffer, len + 7, counter );
							size = Connection.Receive( ref recvBuffer, counter );
						}
						catch( Exception )
						{
							size = 0;
						}
						counter++;
						if( size >= 6 && recvBuffer[ 1 ] < 0x80 )
						{
							tries = 0;
							i += 248;
							position += 124;
						}
						else
						{
							tries++;
							if( tries >= 3 )
							{
								Invoke( showMessageInvoke, "Can't restore variables values to device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
								break;
							}
							// A failed block is sent again after 200 ms. The third failure shows
							// an error and stops restoring, but downloadDevice still returns true.
							Thread.Sleep( 200 );
						}
					}
				}
				Invoke( setLabelInvoke, "" );
			}
			catch( Exception )
			{
				if( fs != null )
					fs.Close();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Runs on the worker thread. It returns early, after an error box, when the port cannot be
		/// opened. In BACnet/IP mode each marked device is addressed and uploaded in turn, and one
		/// failure does not stop the rest.
		/// </summary>
		private void download()
		{
			//wait for form to show
			do
			{
			}
			while( !this.Created );
			// The constructor can start this thread before the window exists, and Invoke needs the
			// window's handle, so the loop spins until Created is true.
			try
			{
				Invoke( updateLogBeltInvoke, "Try to open communication port..." );
				Invoke( updateLogInvoke, "Try to open communication port...\r\n" );
				if( !Connection.ComOpen( false ) )
					throw new Exception( "Can't open communication port" );
			}
			catch( Exception ex )
			{
				Connection.Close();
				Invoke( showMessageInvoke, ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				return;
			}
			Invoke( updateLogInvoke, "Communication port opened\r\n" );
			bool success = true;
			if( Configuration.Current.ComMode == ComModeType.BACnetIP )
			{
				foreach( DeviceCom device in Configuration.Current.Devices )
				{
					if( device.Marked )
					{
						Connection.SetBACnetAddress( device.Address, device.IP );
						Invoke( setTotalLabelInvoke, "Total progress for device instance " + device.Instance.ToString() + ":" );
						if( !downloadDevice() )
							success = false;
					}
				}
			}
			else
			{
				Invoke( setTotalLabelInvoke, "Total progress:" );
				success = downloadDevice();
			}
			// The connection is closed before the final message. Through showMessage, the
			// Information box closes the form in both modes, while the error box closes it only in
			// automatic mode.
			Connection.Close();
			if( success )
				Invoke( showMessageInvoke, "Software upload finished", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information );
			else
				Invoke( showMessageInvoke, "Software upload finished with some errors.\r\nPlease check logs", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
		}

		/// <summary>
		/// The form height is the sum of the visible parts (manual panel if shown, the progress
		/// panel, the log box if ticked) plus 40.
		/// </summary>
		private void checkBoxShowLogs_CheckedChanged(object sender, EventArgs e)
		{
			textBoxLog.Visible = checkBoxShowLogs.Checked;
			int h0 = 0;
			if (panelManual.Visible)
				h0 = panelManual.Height;
			int h = 0;
			if (textBoxLog.Visible)
				h = textBoxLog.Height;
			Height = h0 + panelUpdate.Height + h + 40;
		}

		private void buttonComSet_Click(object sender, EventArgs e)
		{
			try
			{
				// Starts CommunicationSettings.exe from the application's own folder; a launch
				// failure is only shown in a box.
				Process.Start(Path.Combine(Application.StartupPath, "CommunicationSettings.exe"));
			}
			catch( Exception ex )
			{
				MessageBox.Show( this, ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		/// <summary>
		/// Also runs on Esc, because the designer sets this button as the form's CancelButton. It
		/// stops the worker and closes the connection through MainForm_FormClosing before disposing
		/// the form.
		/// </summary>
		private void buttonCancel_Click(object sender, EventArgs e)
		{
			MainForm_FormClosing(null, null);
			MessageBox.Show(this, "Application uploading canceled", "Message", MessageBoxButtons.OK, MessageBoxIcon.Error);
			Dispose(true);
		}
	}
}
