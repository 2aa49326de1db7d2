using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Communication;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ControllerTools.Tests
{
	/// <summary>
	/// Starts device stand-ins (stubs/device.py) and runs the programs' windows on one UI thread,
	/// closing every message box they show and keeping its text.
	/// </summary>
	public class Harness : IDisposable
	{
		public static readonly string Root = FindRoot();
		public static readonly string ConfigFile = Application.StartupPath + @"\Communication.cnf";
		public readonly List<string> Messages = new List<string>();
		readonly List<Process> devices = new List<Process>();
		readonly HashSet<Form> closed = new HashSet<Form>();
		readonly Thread watcher;
		volatile bool stop;

		public Harness()
		{
			Configuration.Current = new CurrentConfiguration();
			Configuration.Current.LocalAddr = "127.0.0.1";
			Configuration.Current.RemoteAddr = "127.0.0.2";
			watcher = new Thread(Watch) { IsBackground = true };
			watcher.Start();
		}

		static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "ControllerTools.slnx")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return dir;
		}

		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ct" + Guid.NewGuid().ToString("N").Substring(0, 12));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Starts a device stand-in and returns its output folder once it is ready.</summary>
		public string Device(string args)
		{
			string outDir = NewFolder();
			var info = new ProcessStartInfo("python3", "-u \"" + Root + "/stubs/device.py\" --out " + outDir + " " + args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			Process p = Process.Start(info);
			devices.Add(p);
			var ready = new ManualResetEvent(false);
			new Thread(() => { string line; while ((line = p.StandardOutput.ReadLine()) != null) if (line.Contains("ready")) ready.Set(); }) { IsBackground = true }.Start();
			if (!ready.WaitOne(10000))
				throw new Exception("device stand-in did not start: " + args);
			return outDir;
		}

		static int nextPort = 15100;

		/// <summary>
		/// Starts a device stand-in on the link that the tests name and points the configuration at it.
		/// </summary>
		public string Link(string link, string device)
		{
			CurrentConfiguration c = Configuration.Current;
			string tty = NewFolder() + (link == "comx" ? "/COM7" : "/tty");
			int port = nextPort++;
			c.SerialSpeed = 2;
			c.TcpUdpPort = port;
			c.TcpUdpTimeout = 500;
			c.ComMode = ComModeType.TCPUDP;
			switch (link)
			{
				case "serial":
				case "usb":
				case "comx":
					c.ComMode = ComModeType.Serial;
					c.SerialPort = link == "usb" ? "USB" : link == "comx" ? "COMx (autodetect)" : tty;
					c.LastSerialPort = tty;
					Environment.SetEnvironmentVariable("FTD2XX_PORT", tty);
					return Device("--link serial --speed 9600 --path " + tty + " " + device);
				case "tcp-server":
					c.TcpUdpMode = TCPUDPModeType.TCP_Server;
					return Device("--link tcp-connect --host 127.0.0.1 --port " + port + " " + device);
				case "udp":
					c.TcpUdpMode = TCPUDPModeType.UDP;
					return Device("--link udp --port " + port + " " + device);
				case "bacnet":
					c.ComMode = ComModeType.BACnetIP;
					c.Devices = new[] { new DeviceCom(true, 5, "", "", "", "", "", new BACnet.BACNET_ADDRESS(), "127.0.0.2") };
					return Device("--link bacnet --instance 5 " + device);
				default:
					c.Encapsulation = link != "no-encapsulation";
					return Device("--link tcp-listen --port " + port + (c.Encapsulation ? " " : " --no-encapsulation ") + device);
			}
		}

		/// <summary>Sends one frame over the open connection and returns the answer (CRC stripped).</summary>
		public static byte[] Ask(params byte[] frame)
		{
			byte[] buffer = new byte[Connection.MAX_BUFF_LEN];
			frame.CopyTo(buffer, 0);
			Connection.Send(buffer, frame.Length, 0);
			int n = Connection.Receive(ref buffer, 0);
			return buffer.Take(Math.Max(n, 0)).ToArray();
		}

		public static object Get(object o, string field)
		{
			return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
		}

		/// <summary>Runs code on the window's thread without waiting for it (it may open a modal dialog).</summary>
		public static void Ui(Control c, Action a)
		{
			c.BeginInvoke(a);
		}

		public static void Click(Form f, string button)
		{
			// OnClick, as a click does, also where PerformClick does nothing (a button on a hidden tab)
			Button b = (Button)Get(f, button);
			Ui(f, () => typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty }));
		}

		public static bool WaitFor(Func<bool> condition, int seconds)
		{
			var sw = Stopwatch.StartNew();
			while (!condition())
			{
				if (sw.Elapsed.TotalSeconds > seconds)
					return false;
				Thread.Sleep(50);
			}
			return true;
		}

		public static T OpenForm<T>() where T : Form
		{
			try { return Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.IsHandleCreated); }
			catch (InvalidOperationException) { return null; }
		}

		public bool Said(string text)
		{
			lock (Messages) return Messages.Any(m => m.Contains(text));
		}

		/// <summary>
		/// All windows of the tests live on one UI thread, as in a program: Mono's windows don't
		/// take well to a UI thread of their own for each test.
		/// </summary>
		static readonly Control ui = StartUi();

		static Control StartUi()
		{
			Control host = null;
			var ready = new ManualResetEvent(false);
			var thread = new Thread(() =>
			{
				host = new Control();
				IntPtr handle = host.Handle;
				ready.Set();
				Application.Run();
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			ready.WaitOne();
			return host;
		}

		/// <summary>Runs code on the UI thread without waiting for it.</summary>
		public static void OnUi(Action a)
		{
			ui.BeginInvoke(a);
		}

		/// <summary>Creates a window on the UI thread and shows it.</summary>
		public static Form Show(Func<Form> make)
		{
			Form form = null;
			ui.Invoke(new Action(() =>
			{
				form = make();
				form.Show();
			}));
			return form;
		}

		void Watch()
		{
			for (Thread.Sleep(100); !stop; Thread.Sleep(100))
			{
				Form[] forms;
				try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
				catch (Exception) { continue; }
				foreach (Form f in forms)
				{
					FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					if (text == null || !f.IsHandleCreated || !closed.Add(f))
						continue;
					lock (Messages) Messages.Add((string)text.GetValue(f));
					f.BeginInvoke(new Action(f.Close));
				}
			}
		}

		public void Dispose()
		{
			stop = true;
			watcher.Join();
			foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
			{
				try { f.BeginInvoke(new Action(f.Close)); }
				catch (InvalidOperationException) { }
			}
			WaitFor(() => Application.OpenForms.Count == 0, 10);
			Connection.Close();
			foreach (Process p in devices)
			{
				try { p.Kill(); p.WaitForExit(); } catch (Exception) { }
			}
		}
	}
}
