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

			Application.Run( new MainForm( args ) );
		}
	}
}
