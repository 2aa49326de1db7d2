/*
 * Tests drive the Communication and BACnet code end to end: a frame over each link type, a
 * corrupted answer, BACnet decoders meeting foreign or truncated packets, configuration saved and
 * read back, and reassembly of a segmented ComplexACK. Configuration.Current and Connection are
 * static and carry over between tests, so most tests build a fresh CurrentConfiguration before
 * calling ComOpen.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using BACnet;
using Communication;
using Xunit;

namespace ControllerTools.Tests
{
	public class CommunicationTests
	{
		[Theory]
		[InlineData("serial")]
		[InlineData("usb")]
		[InlineData("comx")]
		[InlineData("tcp-client")]
		[InlineData("tcp-server")]
		[InlineData("udp")]
		[InlineData("no-encapsulation")]
		[InlineData("bacnet")]
		public void EveryLinkCarriesAFrameToTheDeviceAndBack(string link)
		{
			using (var h = new Harness())
			{
				h.Link(link, "--addr 3 --name LINK");
				if (link == "bacnet")
					Configuration.Current.Devices = new[] { new DeviceCom(false, 4, "", "", "", "", "", new BACNET_ADDRESS(), "127.0.0.9"), Configuration.Current.Devices[0] };
				Configuration.Current.DeviceAddr = 3;
				Assert.True(Connection.ComOpen(false));
				byte[] answer = Harness.Ask(3, 0x11);
				// The answer is 18 octets; octets 7 to 17 hold the name, padded with zero octets
				// that TrimEnd strips.
				Assert.Equal(18, answer.Length);
				Assert.Equal("LINK", Encoding.ASCII.GetString(answer, 7, 11).TrimEnd('\0'));
				// A frame to another address gets no answer.
				Assert.Empty(Harness.Ask(4, 0x11));
			}
		}

		[Fact]
		public void AnAnswerWithAWrongCrcIsRefused()
		{
			Configuration.Current = new CurrentConfiguration();
			Configuration.Current.ComMode = ComModeType.TCPUDP;
			Configuration.Current.RemoteAddr = "127.0.0.4";
			Configuration.Current.TcpUdpPort = 15099;
			var device = new TcpListener(IPAddress.Parse("127.0.0.4"), 15099);
			device.Start();
			try
			{
				Assert.True(Connection.ComOpen(false));
				Assert.True(Harness.WaitFor(device.Pending, 5));
				using (Socket s = device.AcceptSocket())
				{
					s.ReceiveTimeout = 5000;
					byte[] buffer = new byte[Connection.MAX_BUFF_LEN];
					// The frame is two octets, address 1 and command 0x11. The listener reads the
					// four octets Send puts on the wire and echoes them with the lowest bit of the
					// last one flipped.
					buffer[0] = 1;
					buffer[1] = 0x11;
					Connection.Send(buffer, 2, 0);
					byte[] request = new byte[4];
					s.Receive(request);
					request[3] ^= 1;
					s.Send(request);
					// -4 is how Receive reports the altered answer.
					Assert.Equal(-4, Connection.Receive(ref buffer, 0));
				}
			}
			finally
			{
				Connection.Close();
				device.Stop();
			}
		}

		[Fact]
		public void BACnetDecodersPassOverOtherPacketsAndRefuseTruncatedOnes()
		{
			byte[] whoIs = new byte[1500];
			int length = BACnetDevice.EncodeWhoIs(ref whoIs, -1, -1);
			byte[] frame = new byte[Connection.MAX_BUFF_LEN];
			byte invokeId = 0;
			bool isIAm = true;
			// Who-Is is an unconfirmed request (0x10, 0x08). AckIndex rejects it as no ComplexACK,
			// and DecodeIAm finds service 0x08 instead of I-Am, so isIAm stays false.
			Assert.Equal(0, BACnetPrivateTransfer.DecodePrivateTransfer(whoIs, length, ref frame, ref invokeId));
			Assert.Null(BACnetDevice.DecodeIAm(whoIs, "127.0.0.2", ref isIAm));
			Assert.False(isIAm);

			// an ACK of a private transfer whose octet string ends early
			byte[] ack = { 0x81, 0x0A, 0, 19, 0x01, 0x00, 0x30, 7, 0x12, 0x0A, 0x01, 0x04, 0x19, 0x01, 0x2E, 0x65, 10, 1, 2 };
			// Layout: BVLC length 19, NPDU control 0, ComplexACK with invoke ID 7 for service
			// 0x12, vendor 260 (0x0A 0x01 0x04), service number 1 (0x19 0x01), opening tag 0x2E,
			// then an octet string (0x65). Its length octet at index 16 says 10 while only 2
			// octets follow, so Need throws.
			Assert.Throws<BACnet.Exceptions.PacketTruncatedException>(() => BACnetPrivateTransfer.DecodePrivateTransfer(ack, ack.Length, ref frame, ref invokeId));
			// With the length set to 2, the two remaining octets fit exactly and are copied into
			// frame.
			ack[16] = 2;
			Assert.Equal(2, BACnetPrivateTransfer.DecodePrivateTransfer(ack, ack.Length, ref frame, ref invokeId));
			Assert.Equal(7, invokeId);
		}

		[Fact]
		public void ConfigurationIsWrittenReadBackAndDeleted()
		{
			string file = Harness.NewFolder() + "/Communication.cnf";
			Configuration.Current = new CurrentConfiguration();
			Configuration.Current.RemoteAddr = "127.0.0.7";
			Configuration.Current.Devices = new[] { new DeviceCom(true, 12, "n", "f", "m", "s", "d", new BACNET_ADDRESS { net = 5, len = 1, adr = new byte[] { 9 } }, "127.0.0.8") };
			Configuration.writeConfiguration(file);
			Configuration.Current = null;

			Configuration.readConfiguration(file);
			Assert.Equal("127.0.0.7", Configuration.Current.RemoteAddr);
			Assert.Equal(5, Configuration.Current.Devices[0].Address.net);
			Assert.Equal(9, Configuration.Current.Devices[0].Address.adr[0]);

			Configuration.deleteConfiguration(file);
			Assert.ThrowsAny<Exception>(() => Configuration.readConfiguration(file));
			Assert.Equal(new CurrentConfiguration().RemoteAddr, Configuration.Current.RemoteAddr);

			// a file that holds anything but a configuration makes none of it
			using (FileStream f = File.Create(file))
				new BinaryFormatter().Serialize(f, new NotAConfiguration());
			Assert.Throws<SerializationException>(() => Configuration.readConfiguration(file));
			// Made stays false, so readConfiguration refused the foreign type without running its
			// OnDeserialized callback.
			Assert.False(NotAConfiguration.Made);
		}

		[Serializable]
		class NotAConfiguration
		{
			public static bool Made;

			[OnDeserialized]
			void Deserialized(StreamingContext context)
			{
				Made = true;
			}
		}

		[Fact]
		public void SegmentedComplexAckIsReassembledAndEverySegmentAcknowledged()
		{
			Configuration.Current = new CurrentConfiguration();
			Configuration.Current.LocalAddr = "127.0.0.1";
			Configuration.Current.ComMode = ComModeType.BACnetIP;
			Configuration.Current.BACnetTimeout = 2000;
			using (var device = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.5"), 47808)))
			{
				device.Client.ReceiveTimeout = 5000;
				Assert.True(Connection.ComOpen(false));
				var program = new IPEndPoint(IPAddress.Loopback, 47808);
				string[] parts = { "first ", "second ", "third" };
				int result = 0;
				string ip = null;
				byte[] message = new byte[1500];
				for (byte seq = 0; seq < 3; seq++)
				{
					byte[] data = Encoding.ASCII.GetBytes(parts[seq]);
					// Segment header: BVLC length 11 plus the data, NPDU control 0, 0x3C meaning
					// ComplexACK, segmented, more follow (0x38 on the last), invoke ID 0x42,
					// sequence number, window 4, service 0x0E.
					byte[] segment = new byte[] { 0x81, 0x0A, 0, (byte)(11 + data.Length), 0x01, 0x00, (byte)(seq < 2 ? 0x3C : 0x38), 0x42, seq, 4, 0x0E }.Concat(data).ToArray();
					device.Send(segment, segment.Length, program);
					result = BACnetTSM.BACnetReceiveSegmentedPDU(ref message, ref ip);
					// The result is -1 while segments are still missing; after the third, 9 header
					// octets plus 6 + 7 + 5 = 18 data octets give 27.
					Assert.Equal(seq < 2 ? -1 : 9 + 18, result);
					IPEndPoint from = null;
					byte[] ack = device.Receive(ref from);
					// Each segment is answered with a SegmentACK (0x40) echoing invoke ID,
					// sequence number and window.
					Assert.Equal(new byte[] { 0x40, 0x42, seq, 4 }, ack.Skip(ack.Length - 4).ToArray());
				}
				Connection.Close();
				Assert.Equal("127.0.0.5", ip);
				// The reassembled PDU is a plain ComplexACK with the segmentation flags, sequence
				// number and window dropped, so the data starts at index 9 and the BVLC length
				// octet is 27.
				Assert.Equal(new byte[] { 0x30, 0x42, 0x0E }, message.Skip(6).Take(3).ToArray());
				Assert.Equal("first second third", Encoding.ASCII.GetString(message, 9, 18));
				Assert.Equal(27, message[3]);
			}
		}
	}
}
