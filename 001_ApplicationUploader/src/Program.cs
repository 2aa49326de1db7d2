using System;
using System.Windows.Forms;


namespace ApplicationUploader
{
	/// <summary>
	/// Starts the uploader with MainForm as the main window, handing it the command-line arguments;
	/// STAThread is required for Windows Forms.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main( string[] args )
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			MainForm mainForm = new MainForm( args );
			// With a folder given, the form starts the upload at once, and disposes itself when the
			// configuration can't be read.
			if ( !mainForm.IsDisposed )
				Application.Run( mainForm );
		}
	}
}
