using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Communication;
using CommunicationSettings;
using Xunit;

namespace ControllerTools.Tests
{
	public class SettingsTests
	{
		/// <summary>
		/// Reads a private control field by name; the cast throws if the field holds another type.
		/// </summary>
		static T Control<T>(Form f, string name)
		{
			return (T)Harness.Get(f, name);
		}

		/// <summary>
		/// Harness.Show creates and shows the window synchronously on the UI thread, so its
		/// controls already hold the values read from the settings when this returns.
		/// </summary>
		static Form Open(Harness h)
		{
			return Harness.Show(() => new ComSetForm());
		}

		/// <summary>Presses Detect and then Escape once the detection window shows that text.</summary>
		static void DetectAndEscape(Harness h, Form dialog, string text)
		{
			Harness.Click(dialog, "buttonDetect");
			Form detection = null;
			// The lambda assigns detection as a side effect: it takes the newest open form whose
			// Name ends in "Detection" and keeps polling, for up to 30 seconds, until that
			// window's label contains the text.
			Assert.True(Harness.WaitFor(() => (detection = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Name.EndsWith("Detection"))) != null && Control<Label>(detection, "label").Text.Contains(text), 30));
			// The key handler is found by naming convention, the window's Name followed by
			// "_KeyDown", and is invoked directly rather than through a key press.
			MethodInfo keyDown = detection.GetType().GetMethod(detection.Name + "_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
			Harness.Ui(detection, () => keyDown.Invoke(detection, new object[] { detection, new KeyEventArgs(Keys.Escape) }));
			// "aborted" arrives through the message box that Harness.Watch closes and records; on
			// timeout, every recorded message goes into the failure text.
			Assert.True(Harness.WaitFor(() => h.Said("aborted") && !detection.Visible, 10), string.Join("|", h.Messages));
		}

		/// <summary>
		/// Reads a private static field of Connection so a test can check that the underlying port
		/// or socket was let go.
		/// </summary>
		static object Link(string field)
		{
			return typeof(Connection).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		[Fact]
		public void OkWritesTheSettingsThatANewWindowShowsAndCancelWritesNothing()
		{
			using (var h = new Harness())
			{
				// With no file, the read below can only pass if OK writes one.
				File.Delete(Harness.ConfigFile);
				Form form = Open(h);
				// The edits and the click below are both posted to the same UI thread, so the
				// edits run before the click's handler.
				Harness.Ui(form, () =>
				{
					// Index 1 of the mode box and index 2 of the TCP/UDP box are checked below to
					// come back as TCPUDP and UDP.
					Control<ComboBox>(form, "comboBoxMode").SelectedIndex = 1;
					Control<ComboBox>(form, "comboBoxTcpUdpMode").SelectedIndex = 2;
					Control<TextBox>(form, "textBoxRemoteAddr").Text = "127.0.0.9";
					Control<TextBox>(form, "textBoxBroadcastIPs").Lines = new[] { "127.0.0.2", "127.0.0.3" };
					Control<TextBox>(form, "textBoxSoftPassword").Text = "pw";
				});
				Harness.Click(form, "buttonOK");
				// Waits until the window is disposed, and only then reads the file back.
				Assert.True(Harness.WaitFor(() => form.IsDisposed, 10));
				// Replaces Configuration.Current with the file's contents, which the asserts then
				// read.
				Configuration.readConfiguration(Harness.ConfigFile);
				Assert.Equal(ComModeType.TCPUDP, Configuration.Current.ComMode);
				Assert.Equal(TCPUDPModeType.UDP, Configuration.Current.TcpUdpMode);
				Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, Configuration.Current.BroadcastIPs);

				form = Open(h);
				Assert.Equal("127.0.0.9", Control<TextBox>(form, "textBoxRemoteAddr").Text);
				Assert.Equal("pw", Control<TextBox>(form, "textBoxSoftPassword").Text);
				// The edit goes through Cancel, so the file must still hold 127.0.0.9.
				Harness.Ui(form, () => Control<TextBox>(form, "textBoxRemoteAddr").Text = "127.0.0.10");
				Harness.Click(form, "buttonCancel");
				Assert.True(Harness.WaitFor(() => form.IsDisposed, 10));
				Configuration.readConfiguration(Harness.ConfigFile);
				Assert.Equal("127.0.0.9", Configuration.Current.RemoteAddr);
			}
		}

		[Fact]
		public void SetNewAddressDetectsTheDeviceAndGivesItTheNewAddress()
		{
			using (var h = new Harness())
			{
				h.Link("tcp-client", "--addr 7 --name ADDR");
				// The settings window and the dialog take the link from the file, so it is written
				// before either opens.
				Configuration.writeConfiguration(Harness.ConfigFile);
				Form form = Open(h);
				Harness.Click(form, "buttonSetAddr");
				Assert.True(Harness.WaitFor(() => Harness.OpenForm<SetNewAddress>() != null, 10));
				SetNewAddress dialog = Harness.OpenForm<SetNewAddress>();
				// Escape ends the detection and lets the link go
				DetectAndEscape(h, dialog, "Address 2");
				// After Escape, the TCP client that Connection holds must no longer be connected.
				Assert.False(((TcpClient)Link("tcpClient")).Connected);
				Harness.Click(dialog, "buttonDetect");
				Assert.True(Harness.WaitFor(() => h.Said("Address detected as 7"), 30), string.Join("|", h.Messages));
				// The detected address also appears in the dialog's current-address box.
				Assert.True(Harness.WaitFor(() => dialog.numericUpDownCurrAddr.Value == 7, 10));
				Harness.Ui(dialog, () => dialog.numericUpDownAddr.Value = 9);
				Harness.Click(dialog, "buttonSet");
				Assert.True(Harness.WaitFor(() => h.Said("New address has been set"), 10));
				// The settings window's own address field follows the address that was just set.
				Assert.True(Harness.WaitFor(() => Control<NumericUpDown>(form, "numericUpDownAddr").Value == 9, 10));

				// The same frame gets an 18-byte answer at address 9 and none at 7, so the device
				// now answers only at its new address.
				Assert.True(Connection.ComOpen(false));
				Assert.Equal(18, Harness.Ask(9, 0x11).Length);
				Assert.Empty(Harness.Ask(7, 0x11));
			}
		}

		[Fact]
		public void SetNewBoudrateDetectsTheSpeedAndSetsTheNewOne()
		{
			using (var h = new Harness())
			{
				// detection tries 14.4k (no B constant) on the way
				h.Link("serial", "--speed 19200");
				// Overrides the SerialSpeed of 2 that Harness.Link set, before the file is
				// written.
				Configuration.Current.SerialSpeed = 9;
				Configuration.writeConfiguration(Harness.ConfigFile);
				Form form = Open(h);
				Harness.Click(form, "buttonSetBoudrate");
				Assert.True(Harness.WaitFor(() => Harness.OpenForm<SetNewBoudrate>() != null, 10));
				SetNewBoudrate dialog = Harness.OpenForm<SetNewBoudrate>();
				DetectAndEscape(h, dialog, "4800");
				// After Escape, Connection's serial port must be closed.
				Assert.False(((SerialPort)Link("IOPort")).IsOpen);
				Harness.Click(dialog, "buttonDetect");
				Assert.True(Harness.WaitFor(() => h.Said("Boudrate detected as 19.2k"), 30), string.Join("|", h.Messages));
				// Index 4 of the dialog's speed list is the entry for 19.2k.
				Assert.True(Harness.WaitFor(() => Control<ComboBox>(dialog, "comboBoxBoudrate").SelectedIndex == 4, 10));
				// Index 5 is the entry that the message checked below names as 28.8k.
				Harness.Ui(dialog, () => dialog.comboBoxSetBoudrate.SelectedIndex = 5);
				// what is typed into the box is no speed: the one picked stays
				Harness.Ui(dialog, () => dialog.comboBoxSetBoudrate.Focus());
				Assert.True(Harness.WaitFor(() => dialog.comboBoxSetBoudrate.Focused, 10));
				string window = UploaderTests.Window(dialog.Text);
				UploaderTests.Xdotool("type --window " + window + " zz");
				Thread.Sleep(1000);
				Harness.Click(dialog, "buttonSet");
				Assert.True(Harness.WaitFor(() => h.Said("28.8k boudrate has been set"), 10));
				// The settings window's speed box takes the same index, 5.
				Assert.True(Harness.WaitFor(() => Control<ComboBox>(form, "comboBoxSpeed").SelectedIndex == 5, 10));

				// The device answers at speed 5 and is silent at speed 4, so it moved to the new
				// speed.
				Configuration.Current.SerialSpeed = 5;
				Assert.True(Connection.ComOpen(false));
				Assert.Equal(18, Harness.Ask(1, 0x11).Length);
				Configuration.Current.SerialSpeed = 4;
				Assert.True(Connection.ComOpen(false));
				Assert.Empty(Harness.Ask(1, 0x11));
			}
		}

		[Fact]
		public void ScanListsTheDevicesWithTheirDetailsSortsThemAndMarksOne()
		{
			using (var h = new Harness())
			{
				h.Device("--link bacnet --host 127.0.0.2 --instance 9 --name FIRST --firmware F1 --model M1");
				h.Device("--link bacnet --host 127.0.0.3 --instance 300 --name SECOND --firmware F2 --model M2");
				// the window opens on the BACnet/IP tab, where a user clicks the list's columns
				Configuration.Current.ComMode = ComModeType.BACnetIP;
				Configuration.Current.BroadcastIPs = new[] { "127.0.0.2", "127.0.0.3" };
				Configuration.Current.BACnetTimeout = 1000;
				Configuration.writeConfiguration(Harness.ConfigFile);
				Form form = Open(h);
				ListView list = Control<ListView>(form, "listViewDevices");
				Harness.Click(form, "buttonScan");
				// Scan is enabled again only when the scan has ended, so both conditions together
				// mean both rows are final.
				Assert.True(Harness.WaitFor(() => list.Items.Count == 2 && Control<Button>(form, "buttonScan").Enabled, 30));
				var columnClick = form.GetType().GetMethod("listViewDevices_ColumnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				// instances sort as numbers: 300 before 9 in descending order
				for (int i = 0; i < 2; i++)
					Harness.Ui(form, () => columnClick.Invoke(form, new object[] { list, new ColumnClickEventArgs(1) }));
				// On timeout, the failure text lists column 1 of every row in its current order.
				Assert.True(Harness.WaitFor(() => list.Items[0].SubItems[1].Text == "300", 10), string.Join("|", list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text)));
				// The first four cells of a row are name, instance, firmware and model.
				Assert.Equal(new[] { "SECOND", "300", "F2", "M2" }, list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Take(4).Select(s => s.Text));
				Assert.Equal("FIRST", list.Items[1].Text);
				// the name column gives no order: both directions leave the rows as they are
				for (int i = 0; i < 2; i++)
					Harness.Ui(form, () => columnClick.Invoke(form, new object[] { list, new ColumnClickEventArgs(0) }));
				// Two clicks on column 0 leave sortColumn at 0 and sortOrder at Descending.
				Assert.True(Harness.WaitFor(() => Harness.Get(form, "sortColumn").Equals(0) && Harness.Get(form, "sortOrder").Equals(SortOrder.Descending), 10));
				Assert.Equal(new[] { "SECOND", "FIRST" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));

				// Row 1 is FIRST, the device with instance 9, so only instance 9 may come back as
				// marked.
				Harness.Ui(form, () => list.Items[1].Checked = true);
				Harness.Click(form, "buttonOK");
				Assert.True(Harness.WaitFor(() => form.IsDisposed, 10));
				Configuration.readConfiguration(Harness.ConfigFile);
				Assert.Equal(new uint[] { 9 }, Configuration.Current.Devices.Where(d => d.Marked).Select(d => d.Instance));

				// a window closed while its scan runs: the scan ends without it, and the program goes on
				Exception lost = null;
				// Records any exception that goes unhandled on any thread of the domain while the
				// second window scans.
				UnhandledExceptionEventHandler record = (sender, e) => lost = (Exception)e.ExceptionObject;
				AppDomain.CurrentDomain.UnhandledException += record;
				form = Open(h);
				Harness.Click(form, "buttonScan");
				// The close is posted right after the click, so it lands while the scan still
				// runs.
				Harness.Ui(form, form.Close);
				Assert.True(Harness.WaitFor(() => form.IsDisposed, 10));
				// Gives the scan, with its BACnet timeout of one second, time to end before the
				// handler is removed.
				Thread.Sleep(3000);
				AppDomain.CurrentDomain.UnhandledException -= record;
				Assert.Null(lost);
			}
		}
	}
}
