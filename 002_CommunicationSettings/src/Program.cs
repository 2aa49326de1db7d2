using System;
using System.Windows.Forms;
using System.IO.Ports;


namespace CommunicationSettings
{
	/// <summary>
	/// Starts the settings tool with ComSetForm as the main window; STAThread is required for
	/// Windows Forms.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			Application.Run( new ComSetForm() );
		}
	}
}
