using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using ApplicationUploader;
using BACnet;
using Communication;
using Xunit;

namespace ControllerTools.Tests
{
	public class UploaderTests
	{
		/// <summary>
		/// The eight compiled files of an application; "version" is 16 bytes and every other file
		/// holds 300 to 999 random bytes.
		/// </summary>
		static readonly string[] Files = { "project", "regsdefvals", "alarms", "regsdescr", "menuctrl", "bacnetconf", "pngimg", "version" };

		/// <summary>A folder of compiled files as the uploader expects them (bacnetconf as .hex).</summary>
		static string Application(string name)
		{
			string dir = Harness.NewFolder();
			File.WriteAllText(dir + "/project.inf", name + "\r\n");
			// The seed is the name's length, so APP1 to APP7 all have four characters and get the
			// same content; only project.inf tells them apart.
			var random = new Random(name.Length);
			foreach (string f in Files)
			{
				// Random.Next(700) returns 0 to 699, so a file gets 300 to 999 bytes.
				byte[] data = new byte[f == "version" ? 16 : 300 + random.Next(700)];
				random.NextBytes(data);
				File.WriteAllBytes(dir + "/" + f + (f == "bacnetconf" ? ".hex" : ".bin"), data);
			}
			return dir;
		}

		/// <summary>
		/// Returns the bytes as the uploader finds them on disk: bacnetconf with a .hex extension,
		/// every other file with .bin.
		/// </summary>
		static byte[] Sent(string app, string file)
		{
			return File.ReadAllBytes(app + "/" + file + (file == "bacnetconf" ? ".hex" : ".bin"));
		}

		static void AssertUploaded(string app, string device, params string[] files)
		{
			foreach (string f in files)
				Assert.Equal(Sent(app, f), File.ReadAllBytes(device + "/" + f + ".bin"));
			// The device's hash16.bin must start with the MD5 of alarms and hash19.bin with the
			// MD5 of pngimg.
			byte[] hash = MD5.Create().ComputeHash(Sent(app, "alarms"));
			Assert.Equal(hash, File.ReadAllBytes(device + "/hash16.bin").Take(16));
			Assert.Equal(MD5.Create().ComputeHash(Sent(app, "pngimg")), File.ReadAllBytes(device + "/hash19.bin").Take(16));
			int year = DateTime.Now.Year % 100;
			// Byte 6 of the clock holds the two-digit year as two decimal nibbles: a two-digit
			// year of 37 gives (3 << 4) | 7 = 0x37.
			Assert.Equal((year / 10) << 4 | year % 10, File.ReadAllBytes(device + "/clock.bin")[6]);
		}

		/// <summary>Opens the uploader with no argument, sets the folder and presses UPLOAD.</summary>
		static Form Upload(Harness h, string app, string checkBox = null, int clicks = 1)
		{
			// The uploader reads the link from the file, so the current settings are written
			// first.
			Configuration.writeConfiguration(Harness.ConfigFile);
			Form form = Harness.Show(() => new MainForm(new string[0]));
			Harness.Ui(form, () =>
			{
				((TextBox)Harness.Get(form, "textBoxPath")).Text = app + "\\";
				if (checkBox != null)
					((CheckBox)Harness.Get(form, checkBox)).Checked = true;
			});
			// The clicks are posted one right after the other, so any second click arrives while
			// the first upload runs.
			for (int i = 0; i < clicks; i++)
				Harness.Click(form, "buttonUpdate");
			// Uploads can be slow over a serial link, hence 120 seconds; on timeout, the failure
			// text shows every message.
			Assert.True(Harness.WaitFor(() => h.Said("Software upload finished"), 120), string.Join("|", h.Messages));
			return form;
		}

		[Theory]
		[InlineData("")]
		[InlineData(" --silent 03:1")] // the first read of the settings is lost
		public void CommandLineUploadRestoresTheSettingsAndClosesTheWindow(string device)
		{
			using (var h = new Harness())
			{
				device = h.Link("tcp-client", "--name APP1" + device);
				// Registers are read before the upload so that the same bytes can be expected
				// afterwards.
				byte[] registers = File.ReadAllBytes(device + "/registers.bin");
				string app = Application("APP1");
				Configuration.writeConfiguration(Harness.ConfigFile);

				Form form = Harness.Show(() => new MainForm(new[] { "\"" + app + "\"", "0", "1" }));
				// Started with arguments, the window closes itself when the upload is done.
				Assert.True(Harness.WaitFor(() => form.IsDisposed, 120));

				Assert.Equal(new[] { "Software upload finished" }, h.Messages);
				AssertUploaded(app, device, Files);
				Assert.Equal(registers, File.ReadAllBytes(device + "/registers.bin"));
			}
		}

		[Fact]
		public void CommandLineStartWithoutConfigurationShowsTheErrorAndEnds()
		{
			using (var h = new Harness())
			{
				File.Delete(Harness.ConfigFile);
				Exception error = null;
				bool ended = false;
				Harness.OnUi(() =>
				{
					// The program's entry point runs on the UI thread, as a real start would; an
					// exception it throws arrives wrapped by reflection and is kept.
					try { typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { Harness.NewFolder() } }); }
					catch (Exception e) { error = e; }
					ended = true;
				});
				Assert.True(Harness.WaitFor(() => ended, 30));
				Assert.Null(error);
				// Single throws unless exactly one message was shown.
				Assert.Contains("Communication.cnf", h.Messages.Single());
			}
		}

		[Fact]
		public void UploadButtonSendsTheWholeApplicationOverTheSerialPort()
		{
			using (var h = new Harness())
			{
				string device = h.Link("serial", "--name APP2");
				string app = Application("APP2");
				// a second click while the upload runs starts no second one
				Upload(h, app, null, 2);
				// A second upload would add a second message, so exactly one message is expected.
				Assert.Equal(new[] { "Software upload finished" }, h.Messages);
				AssertUploaded(app, device, Files);
			}
		}

		[Fact]
		public void HmiOnlySkipsProgramDefaultValuesAndAlarms()
		{
			using (var h = new Harness())
			{
				string device = h.Link("udp", "--name APP3");
				string app = Application("APP3");
				Upload(h, app, "checkBoxHMIOnly");
				Assert.Equal(new[] { "Software upload finished" }, h.Messages);
				Assert.Equal(Sent(app, "menuctrl"), File.ReadAllBytes(device + "/menuctrl.bin"));
				// None of the three skipped files may exist on the device.
				Assert.False(File.Exists(device + "/project.bin") || File.Exists(device + "/regsdefvals.bin") || File.Exists(device + "/alarms.bin"));
			}
		}

		[Fact]
		public void EveryMarkedBACnetDeviceGetsTheUpload()
		{
			using (var h = new Harness())
			{
				string[] devices = new string[3];
				for (int i = 0; i < 3; i++)
					devices[i] = h.Device("--link bacnet --name APP4 --host 127.0.0." + (i + 2) + " --instance " + (i + 10));
				Configuration.Current.ComMode = ComModeType.BACnetIP;
				Configuration.Current.Devices = Enumerable.Range(0, 3).Select(i => new DeviceCom(i != 1, (uint)(i + 10), "", "", "", "", "", new BACNET_ADDRESS(), "127.0.0." + (i + 2))).ToArray();
				string app = Application("APP4");
				Upload(h, app);
				Assert.Equal(new[] { "Software upload finished" }, h.Messages);
				AssertUploaded(app, devices[0], Files);
				AssertUploaded(app, devices[2], Files);
				Assert.False(File.Exists(devices[1] + "/project.bin"));
			}
		}

		[Theory]
		[InlineData("secret", null, null)]
		[InlineData("wrong", null, "Probably password is incorrect.")]
		[InlineData(null, "secret", null)]
		[InlineData("secret", "wrong", null)]
		public void PasswordIsTakenFromTheSettingsOrAskedFor(string typed, string configured, string error)
		{
			using (var h = new Harness())
			{
				string device = h.Link("tcp-client", "--name APP5 --password secret");
				// With no configured password, protection is off and the stored password is empty.
				Configuration.Current.SoftPassProt = configured != null;
				Configuration.Current.SoftPassword = configured ?? "";
				string app = Application("APP5");
				// Upload blocks the test thread, so a background thread waits for the password
				// dialog and types into it; when typed is null, it does nothing.
				new Thread(() =>
				{
					if (typed != null && Harness.WaitFor(() => Harness.OpenForm<SoftPass>() != null, 60))
					{
						Form pass = Harness.OpenForm<SoftPass>();
						Harness.Ui(pass, () => ((TextBox)Harness.Get(pass, "textBoxPassword")).Text = typed);
						Harness.Click(pass, "buttonOK");
					}
				}) { IsBackground = true }.Start();
				Upload(h, app);
				if (error == null)
				{
					Assert.Equal(new[] { "Software upload finished" }, h.Messages);
					AssertUploaded(app, device, Files);
				}
				else
				{
					Assert.Contains(error, h.Messages[0]);
					// project.bin may be missing, or present but empty.
					Assert.False(File.Exists(device + "/project.bin") && new FileInfo(device + "/project.bin").Length > 0);
				}
			}
		}

		[Theory]
		[InlineData("no device", "Can't connect to device!")]
		[InlineData("empty name", "Device name is empty.")]
		[InlineData("other device", "Connected device is different then project!")]
		[InlineData("project.bin", "Can't find compiled program!")]
		[InlineData("images", "PNG images upload error!")]
		public void UploadStopsWithTheMessageOfWhatIsWrong(string fault, string message)
		{
			using (var h = new Harness())
			{
				h.Link("tcp-server", (fault == "empty name" ? "--name=" : "--name APP6") + " --addr " + (fault == "no device" ? 2 : 1) + (fault == "images" ? " --silent 7f0b" : ""));
				string app = Application(fault == "other device" ? "APP7" : "APP6");
				// Only the "project.bin" case names a file, so only that case deletes one before
				// uploading.
				if (fault.Contains("."))
					File.Delete(app + "/" + fault);
				Upload(h, app);
				Assert.StartsWith(message, h.Messages[0]);
				// The first message names the fault and the last one reports that the upload ended
				// with errors.
				Assert.Contains("with some errors", h.Messages.Last());
			}
		}

		[Fact]
		public void ShowLogsAndCancelButtons()
		{
			using (var h = new Harness())
			{
				Form form = Harness.Show(() => new MainForm(new string[0]));
				int height = form.Height;
				Harness.Ui(form, () => ((CheckBox)Harness.Get(form, "checkBoxShowLogs")).Checked = true);
				// Showing logs both grows the window and makes the log box visible.
				Assert.True(Harness.WaitFor(() => form.Height > height && ((TextBox)Harness.Get(form, "textBoxLog")).Visible, 10));

				Harness.Click(form, "buttonCancel");
				Assert.True(Harness.WaitFor(() => form.IsDisposed, 10));
				Assert.Equal(new[] { "Application uploading canceled" }, h.Messages);
			}
		}

		/// <summary>The program itself, started from the programs' folder, and its button clicked on the display.</summary>
		[Fact]
		public void CommunicationSettingsButtonStartsTheSettingsProgramFromTheSameFolder()
		{
			Process uploader = Process.Start("mono", "\"" + Harness.Root + "/bin/ApplicationUploader.exe\"");
			try
			{
				Assert.True(Harness.WaitFor(() => Window("Application Uploader") != null, 30));
				// clicked again until the window takes the click
				Assert.True(Harness.WaitFor(() =>
				{
					// Clicks at the window-relative point 80, 70, then waits up to 5 seconds for
					// the settings window before clicking again.
					Xdotool("mousemove --window " + Window("Application Uploader") + " 80 70 click 1");
					return Harness.WaitFor(() => Window("Communication Settings") != null, 5);
				}, 30));
			}
			finally
			{
				// The settings program is a child of the uploader, so every process whose parent
				// ID matches is killed too.
				foreach (string p in Directory.GetDirectories("/proc").Where(p => Parent(p) == uploader.Id))
					Process.GetProcessById(int.Parse(Path.GetFileName(p))).Kill();
				// Kill throws InvalidOperationException when the process has already exited.
				try { uploader.Kill(); } catch (InvalidOperationException) { }
			}
		}

		/// <summary>The visible window of that very name (xdotool's search ignores case).</summary>
		internal static string Window(string name)
		{
			// xdotool search ignores case, so each window found is checked again against the exact
			// name.
			return Xdotool("search --onlyvisible --name \"" + name + "\"").FirstOrDefault(w => Xdotool("getwindowname " + w).FirstOrDefault() == name);
		}

		internal static string[] Xdotool(string args)
		{
			var info = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
			Process p = Process.Start(info);
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		// field 4 of /proc/<pid>/stat
		static int Parent(string proc)
		{
			// The process name in parentheses may contain spaces, so splitting starts after the
			// last ')': "123 (mono) S 45 …" leaves "", "S" and "45", and element 2 is the parent,
			// 45. A process that has gone returns 0.
			try { return int.Parse(File.ReadAllText(proc + "/stat").Split(')').Last().Split(' ')[2]); }
			catch (Exception) { return 0; }
		}
	}
}
