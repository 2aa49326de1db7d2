namespace BACnet
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text;
	using BACnet.Exceptions;


	//------------------------------------------------
	// Network address of a device (network number and MAC address on it)
	//------------------------------------------------
	[Serializable]
	public class BACNET_ADDRESS
	{
		public ushort net;				// 0 = local network
		public byte   len;				// number of address bytes used
		public byte[] adr = new byte[0];

		// Reads the NPDU from its control octet on (the version octet stands just before).
		// Returns the octets read, control octet included.
		public static unsafe int DecodeAddress(byte* npdu, ref BACNET_ADDRESS destination, ref BACNET_ADDRESS source)
		{
			return decode(npdu, int.MaxValue, ref destination, ref source);
		}

		// Writes the NPDU from its control octet on. Returns the octets written.
		public static unsafe int EncodeAddress(byte* npdu, BACNET_ADDRESS destination, BACNET_ADDRESS source, bool expectingReply)
		{
			bool dnet = destination != null && destination.net != 0;
			bool snet = source != null && source.net != 0;
			byte control = 0;
			int i = 1;

			if (dnet)
			{
				control |= 0x20;
				i = writeAddress(npdu, i, destination);
			}
			if (snet)
			{
				control |= 0x08;
				i = writeAddress(npdu, i, source);
			}
			if (dnet)
				npdu[i++] = 255; // hop count
			if (expectingReply)
				control |= 0x04;
			npdu[0] = control;
			return i;
		}

		// Same as DecodeAddress, but throws when more than available octets would be read
		internal static unsafe int decode(byte* npdu, int available, ref BACNET_ADDRESS destination, ref BACNET_ADDRESS source)
		{
			BACnetCodec.Need(0, 1, available);
			byte control = npdu[0];
			int i = 1;

			destination = new BACNET_ADDRESS();
			source = new BACNET_ADDRESS();
			if ((control & 0x20) != 0)
				i = readAddress(npdu, i, available, destination);
			if ((control & 0x08) != 0)
				i = readAddress(npdu, i, available, source);
			if ((control & 0x20) != 0)
			{
				BACnetCodec.Need(i, 1, available);
				i++; // hop count
			}
			return i;
		}

		static unsafe int readAddress(byte* npdu, int i, int available, BACNET_ADDRESS address)
		{
			BACnetCodec.Need(i, 3, available);
			address.net = (ushort)((npdu[i] << 8) | npdu[i + 1]);
			address.len = npdu[i + 2];
			i += 3;
			BACnetCodec.Need(i, address.len, available);
			address.adr = new byte[address.len];
			for (int k = 0; k < address.len; k++)
				address.adr[k] = npdu[i + k];
			return i + address.len;
		}

		static unsafe int writeAddress(byte* npdu, int i, BACNET_ADDRESS address)
		{
			int len = address.adr == null ? 0 : Math.Min((int)address.len, address.adr.Length);
			npdu[i++] = (byte)(address.net >> 8);
			npdu[i++] = (byte)address.net;
			npdu[i++] = (byte)len;
			for (int k = 0; k < len; k++)
				npdu[i++] = address.adr[k];
			return i;
		}
	}


	//------------------------------------------------
	// Controller frames carried in ConfirmedPrivateTransfer
	//------------------------------------------------
	public class BACnetPrivateTransfer
	{
		public const uint VENDOR_ID      = 260;
		public const uint SERVICE_NUMBER = 1;

		const byte SERVICE_PRIVATE_TRANSFER = 0x12;

		// Whole unicast packet with the frame (CRC included) as the service parameter.
		// Returns the packet length.
		public static int EncodePrivateTransfer(BACNET_ADDRESS address, byte[] frame, int length, byte invokeId, ref byte[] packet)
		{
			packet = BACnetCodec.Ensure(packet, BACnetCodec.HEADER_MAX + 20 + length);
			int i = BACnetCodec.WriteHeader(packet, 0x0A, address, true);

			packet[i++] = 0x00;
			packet[i++] = 0x05;
			packet[i++] = invokeId;
			packet[i++] = SERVICE_PRIVATE_TRANSFER;
			i = BACnetCodec.WriteUnsigned(packet, i, 0, true, VENDOR_ID);
			i = BACnetCodec.WriteUnsigned(packet, i, 1, true, SERVICE_NUMBER);
			packet[i++] = 0x2E;
			i = BACnetCodec.WriteTag(packet, i, 6, false, (uint)length);
			Array.Copy(frame, 0, packet, i, length);
			i += length;
			packet[i++] = 0x2F;

			BACnetCodec.SetLength(packet, i);
			return i;
		}

		// Copies the frame of a ComplexACK of our private transfer into frame.
		// Returns the frame length, 0 for any other packet.
		public static int DecodePrivateTransfer(byte[] packet, int length, ref byte[] frame, ref byte invokeId)
		{
			int limit = BACnetCodec.PacketLength(packet, length);
			if (limit < 0)
				return 0;
			BACNET_ADDRESS source = null;
			int i = BACnetCodec.ApduIndex(packet, limit, ref source);
			if (i < 0)
				return 0;
			byte id = 0;
			i = BACnetCodec.AckIndex(packet, limit, i, SERVICE_PRIVATE_TRANSFER, ref id);
			if (i < 0)
				return 0;

			// vendor id and service number
			byte octet;
			uint len;
			BACnetCodec.ReadTag(packet, ref i, limit, out octet, out len);
			if ((octet & 0xF8) != 0x08 || BACnetCodec.ReadUnsigned(packet, ref i, limit, len) != VENDOR_ID)
				return 0;
			BACnetCodec.ReadTag(packet, ref i, limit, out octet, out len);
			if ((octet & 0xF8) != 0x18 || BACnetCodec.ReadUnsigned(packet, ref i, limit, len) != SERVICE_NUMBER)
				return 0;

			// result block holding the octet string
			if (i >= limit)
				return 0;
			if (packet[i++] != 0x2E)
				return 0;
			int tag = BACnetCodec.ReadTag(packet, ref i, limit, out octet, out len);
			if (tag != 6 || (octet & 0x08) != 0)
				return 0;
			BACnetCodec.Need(i, len, limit);
			if (len == 0)
				return 0;

			if (frame == null || frame.Length < len)
				Array.Resize(ref frame, (int)len);
			Array.Copy(packet, i, frame, 0, (int)len);
			invokeId = id;
			return (int)len;
		}
	}


	//------------------------------------------------
	// A device found by Who-Is / I-Am
	//------------------------------------------------
	public class BACnetDevice
	{
		public uint           Instance;
		public string         Name;
		public string         Firmware;
		public string         Model;
		public string         Software;
		public string         Description;
		public BACNET_ADDRESS Address;
		public string         IP;

		public static readonly ArrayList DevicesList = new ArrayList();

		const byte SERVICE_WHO_IS                 = 0x08;
		const byte SERVICE_I_AM                   = 0x00;
		const byte SERVICE_READ_PROPERTY_MULTIPLE = 0x0E;
		const uint OBJECT_DEVICE                  = 8;

		const uint PROP_OBJECT_NAME      = 77;
		const uint PROP_FIRMWARE         = 44;
		const uint PROP_MODEL_NAME       = 70;
		const uint PROP_SOFTWARE_VERSION = 12;
		const uint PROP_DESCRIPTION      = 28;

		static readonly uint[] deviceProperties = { PROP_OBJECT_NAME, PROP_FIRMWARE, PROP_MODEL_NAME, PROP_SOFTWARE_VERSION, PROP_DESCRIPTION };

		public static int Device_Count
		{
			get { return DevicesList.Count; }
		}

		public static void Clear()
		{
			DevicesList.Clear();
			BACnetInvoke.Clear(); // answers for the old devices are of no use now
		}

		// Broadcast Who-Is; -1, -1 = no range. Returns the packet length.
		public static int EncodeWhoIs(ref byte[] buffer, int lowLimit, int highLimit)
		{
			buffer = BACnetCodec.Ensure(buffer, BACnetCodec.HEADER_MAX + 12);
			int i = BACnetCodec.WriteHeader(buffer, 0x0B, null, false);

			buffer[i++] = 0x10;
			buffer[i++] = SERVICE_WHO_IS;
			if (lowLimit >= 0 && highLimit >= 0)
			{
				i = BACnetCodec.WriteUnsigned(buffer, i, 0, true, (uint)lowLimit);
				i = BACnetCodec.WriteUnsigned(buffer, i, 1, true, (uint)highLimit);
			}

			BACnetCodec.SetLength(buffer, i);
			return i;
		}

		// Device of an I-Am (the one already in DevicesList if known), null for any other packet
		public static BACnetDevice DecodeIAm(byte[] buffer, string ip, ref bool isIAm)
		{
			isIAm = false;
			int limit = BACnetCodec.PacketLength(buffer, buffer == null ? 0 : buffer.Length);
			if (limit < 0)
				return null;
			BACNET_ADDRESS source = null;
			int i = BACnetCodec.ApduIndex(buffer, limit, ref source);
			if (i < 0)
				return null;
			BACnetCodec.Need(i, 2, limit);
			if (buffer[i] != 0x10 || buffer[i + 1] != SERVICE_I_AM)
				return null;
			i += 2;

			// device object identifier
			BACnetCodec.Need(i, 5, limit);
			if (buffer[i] != 0xC4)
				return null;
			uint objectId = ((uint)buffer[i + 1] << 24) | ((uint)buffer[i + 2] << 16) | ((uint)buffer[i + 3] << 8) | buffer[i + 4];
			if ((objectId >> 22) != OBJECT_DEVICE)
				return null;
			isIAm = true;

			uint instance = objectId & 0x3FFFFF;
			foreach (BACnetDevice d in DevicesList)
			{
				if (d.Instance == instance && d.IP == ip)
					return d;
			}
			BACnetDevice device = new BACnetDevice();
			device.Instance = instance;
			device.IP = ip;
			device.Address = source;
			DevicesList.Add(device);
			return device;
		}

		// ReadPropertyMultiple of the name, firmware, model, software and description.
		// Returns the packet length.
		public int EncodeReadDeviceAllProperties(ref byte[] buffer)
		{
			byte invokeId = BACnetInvoke.Add(this, null);
			buffer = BACnetCodec.Ensure(buffer, BACnetCodec.HEADER_MAX + 32);
			int i = BACnetCodec.WriteHeader(buffer, 0x0A, Address, true);

			buffer[i++] = 0x00;
			buffer[i++] = 0x05;
			buffer[i++] = invokeId;
			buffer[i++] = SERVICE_READ_PROPERTY_MULTIPLE;
			uint objectId = (OBJECT_DEVICE << 22) | (Instance & 0x3FFFFF);
			buffer[i++] = 0x0C;
			buffer[i++] = (byte)(objectId >> 24);
			buffer[i++] = (byte)(objectId >> 16);
			buffer[i++] = (byte)(objectId >> 8);
			buffer[i++] = (byte)objectId;
			buffer[i++] = 0x1E;
			foreach (uint property in deviceProperties)
				i = BACnetCodec.WriteUnsigned(buffer, i, 0, true, property);
			buffer[i++] = 0x1F;

			BACnetCodec.SetLength(buffer, i);
			return i;
		}

		// Fills the text properties from the ReadPropertyMultiple ACK
		public void DecodeReadDeviceAllProperties(byte[] buffer)
		{
			int limit = BACnetCodec.PacketLength(buffer, buffer == null ? 0 : buffer.Length);
			if (limit < 0)
				return;
			BACNET_ADDRESS source = null;
			int i = BACnetCodec.ApduIndex(buffer, limit, ref source);
			if (i < 0)
				return;
			byte id = 0;
			i = BACnetCodec.AckIndex(buffer, limit, i, SERVICE_READ_PROPERTY_MULTIPLE, ref id);
			if (i < 0)
				return;

			// object identifier, then the list of results
			byte octet;
			uint len;
			BACnetCodec.ReadTag(buffer, ref i, limit, out octet, out len);
			if (octet != 0x0C)
				return;
			BACnetCodec.Need(i, 4, limit);
			i += 4;
			BACnetCodec.Need(i, 1, limit);
			if (buffer[i++] != 0x1E)
				return;

			while (true)
			{
				BACnetCodec.Need(i, 1, limit);
				if (buffer[i] == 0x1F)
					break;

				// property identifier (context 2), optional array index (context 3)
				int tag = BACnetCodec.ReadTag(buffer, ref i, limit, out octet, out len);
				if (tag != 2 || (octet & 0x0F) < 0x08 || (octet & 0x0F) >= 0x0E)
					return;
				uint property = BACnetCodec.ReadUnsigned(buffer, ref i, limit, len);
				BACnetCodec.Need(i, 1, limit);
				if ((buffer[i] & 0xF8) == 0x38 && (buffer[i] & 0x07) < 6)
					BACnetCodec.SkipValue(buffer, ref i, limit);

				// value (opening tag 4) or error (opening tag 5)
				BACnetCodec.Need(i, 1, limit);
				if (buffer[i] == 0x5E)
				{
					BACnetCodec.SkipValue(buffer, ref i, limit);
					continue;
				}
				if (buffer[i] != 0x4E)
					return;
				i++;
				string text = null;
				while (true)
				{
					BACnetCodec.Need(i, 1, limit);
					if (buffer[i] == 0x4F)
					{
						i++;
						break;
					}
					int start = i;
					tag = BACnetCodec.ReadTag(buffer, ref i, limit, out octet, out len);
					if (tag == 7 && (octet & 0x08) == 0 && text == null)
					{
						// character string: character set, then the text
						BACnetCodec.Need(i, len, limit);
						if (len > 0 && buffer[i] == 0x00)
							text = Encoding.UTF8.GetString(buffer, i + 1, (int)len - 1);
						i += (int)len;
					}
					else
					{
						i = start;
						BACnetCodec.SkipValue(buffer, ref i, limit);
					}
				}
				if (text == null)
					continue;

				switch (property)
				{
					case PROP_OBJECT_NAME:      Name = text;        break;
					case PROP_FIRMWARE:         Firmware = text;    break;
					case PROP_MODEL_NAME:       Model = text;       break;
					case PROP_SOFTWARE_VERSION: Software = text;    break;
					case PROP_DESCRIPTION:      Description = text; break;
				}
			}
		}
	}


	//------------------------------------------------
	// An object of a device (not read yet)
	//------------------------------------------------
	public class BACnetObject
	{
	}


	public enum BACNET_COMMUNICATE
	{
		OK,
		NOT_AN_ANSWER,
		UNKNOWN_INVOKE_ID
	};


	//------------------------------------------------
	// Invoke IDs of the requests sent and whom they were sent for
	//------------------------------------------------
	public class BACnetInvoke
	{
		class Request
		{
			public BACnetDevice Device;
			public BACnetObject Object;
		}

		static Dictionary<byte, Request> requests = new Dictionary<byte, Request>();
		static byte nextId = 0;

		// Finds whom the answer in buffer was sent for; the invoke ID is then free again
		public static BACNET_COMMUNICATE GetObjectByInvoke(byte[] buffer, ref BACnetDevice device, ref BACnetObject obj)
		{
			device = null;
			obj = null;
			int limit = BACnetCodec.PacketLength(buffer, buffer == null ? 0 : buffer.Length);
			if (limit < 0)
				return BACNET_COMMUNICATE.NOT_AN_ANSWER;
			BACNET_ADDRESS source = null;
			int i = BACnetCodec.ApduIndex(buffer, limit, ref source);
			if (i < 0)
				return BACNET_COMMUNICATE.NOT_AN_ANSWER;

			// simple ACK, complex ACK, error, reject, abort
			BACnetCodec.Need(i, 2, limit);
			int type = buffer[i] & 0xF0;
			if (type != 0x20 && type != 0x30 && type != 0x50 && type != 0x60 && type != 0x70)
				return BACNET_COMMUNICATE.NOT_AN_ANSWER;
			byte invokeId = buffer[i + 1];

			Request r;
			if (!requests.TryGetValue(invokeId, out r))
				return BACNET_COMMUNICATE.UNKNOWN_INVOKE_ID;
			requests.Remove(invokeId);
			device = r.Device;
			obj = r.Object;
			return BACNET_COMMUNICATE.OK;
		}

		// New invoke ID for a request to device (and obj); replaces the one it had
		internal static byte Add(BACnetDevice device, BACnetObject obj)
		{
			foreach (KeyValuePair<byte, Request> p in requests)
			{
				if (p.Value.Device == device && p.Value.Object == obj)
				{
					requests.Remove(p.Key);
					break;
				}
			}
			// skip the IDs still waiting (all 256 waiting: the next one is reused)
			for (int k = 0; k < 256 && requests.ContainsKey(nextId); k++)
				nextId++;
			byte id = nextId++;
			Request r = new Request();
			r.Device = device;
			r.Object = obj;
			requests[id] = r;
			return id;
		}

		internal static void Clear()
		{
			requests.Clear();
		}
	}


	//------------------------------------------------
	// BVLC, NPDU and tag reading / writing
	//------------------------------------------------
	internal static class BACnetCodec
	{
		// BVLC, version and the longest NPDU address part
		public const int HEADER_MAX = 4 + 1 + 1 + (3 + 255) + (3 + 255) + 1;

		// Throws when fewer than count octets are left at index
		public static void Need(int index, long count, int limit)
		{
			if (count < 0 || index + count > limit)
				throw new PacketTruncatedException();
		}

		public static byte[] Ensure(byte[] buffer, int size)
		{
			if (buffer == null || buffer.Length < size)
				Array.Resize(ref buffer, size);
			return buffer;
		}

		// BVLC and NPDU up to the APDU; returns the APDU index
		public static int WriteHeader(byte[] buffer, byte function, BACNET_ADDRESS destination, bool expectingReply)
		{
			buffer[0] = 0x81;
			buffer[1] = function;
			buffer[4] = 0x01;
			unsafe
			{
				fixed (byte* p = buffer)
				{
					return 5 + BACNET_ADDRESS.EncodeAddress(p + 5, destination, null, expectingReply);
				}
			}
		}

		public static void SetLength(byte[] buffer, int length)
		{
			buffer[2] = (byte)(length >> 8);
			buffer[3] = (byte)length;
		}

		// Octets of the packet to decode (BVLC length, never past length), -1 when no BACnet/IP packet
		public static int PacketLength(byte[] buffer, int length)
		{
			if (buffer == null)
				return -1;
			int limit = Math.Min(length, buffer.Length);
			if (limit < 1 || buffer[0] != 0x81)
				return -1;
			Need(0, 4, limit);
			int bvlcLength = (buffer[2] << 8) | buffer[3];
			return Math.Min(limit, bvlcLength);
		}

		// Index of the APDU, -1 when the packet carries none; source gets the NPDU source
		public static int ApduIndex(byte[] buffer, int limit, ref BACNET_ADDRESS source)
		{
			Need(0, 6, limit);
			if (buffer[1] != 0x0A && buffer[1] != 0x0B)
				return -1;
			if (buffer[4] != 0x01 || (buffer[5] & 0x80) != 0)
				return -1;
			BACNET_ADDRESS destination = null;
			int n;
			unsafe
			{
				fixed (byte* p = buffer)
				{
					n = BACNET_ADDRESS.decode(p + 5, limit - 5, ref destination, ref source);
				}
			}
			return 5 + n;
		}

		// Index of the service data of a whole ComplexACK of service, -1 for anything else
		public static int AckIndex(byte[] buffer, int limit, int i, byte service, ref byte invokeId)
		{
			Need(i, 1, limit);
			byte type = buffer[i++];
			if ((type & 0xF0) != 0x30)
				return -1;
			bool segmented = (type & 0x08) != 0;
			if (segmented && (type & 0x04) != 0)
				return -1; // more segments follow
			Need(i, 1, limit);
			invokeId = buffer[i++];
			if (segmented)
			{
				Need(i, 2, limit);
				if (buffer[i] != 0)
					return -1; // not the first segment
				i += 2;
			}
			Need(i, 1, limit);
			if (buffer[i++] != service)
				return -1;
			return i;
		}

		// Reads a tag; returns the tag number, octet = first tag octet, length = value length
		// (0 for opening and closing tags)
		public static int ReadTag(byte[] buffer, ref int i, int limit, out byte octet, out uint length)
		{
			Need(i, 1, limit);
			octet = buffer[i++];
			int tag = octet >> 4;
			if (tag == 15)
			{
				Need(i, 1, limit);
				tag = buffer[i++];
			}
			length = (uint)(octet & 0x07);
			if ((octet & 0x08) != 0 && length >= 6)
				length = 0;
			else if (length == 5)
			{
				Need(i, 1, limit);
				length = buffer[i++];
				if (length == 254)
				{
					Need(i, 2, limit);
					length = (uint)((buffer[i] << 8) | buffer[i + 1]);
					i += 2;
				}
				else if (length == 255)
				{
					Need(i, 4, limit);
					length = ((uint)buffer[i] << 24) | ((uint)buffer[i + 1] << 16) | ((uint)buffer[i + 2] << 8) | buffer[i + 3];
					i += 4;
				}
			}
			return tag;
		}

		public static uint ReadUnsigned(byte[] buffer, ref int i, int limit, uint length)
		{
			Need(i, length, limit);
			uint value = 0;
			for (uint k = 0; k < length; k++)
				value = (value << 8) | buffer[i++];
			return value;
		}

		// Skips one value, or a whole block from its opening tag to the matching closing tag
		public static void SkipValue(byte[] buffer, ref int i, int limit)
		{
			int depth = 0;
			do
			{
				byte octet;
				uint length;
				ReadTag(buffer, ref i, limit, out octet, out length);
				if ((octet & 0x0F) == 0x0E)
					depth++;
				else if ((octet & 0x0F) == 0x0F)
					depth--;
				else if ((octet & 0xF8) != 0x10) // an application boolean has no value octets
				{
					Need(i, length, limit);
					i += (int)length;
				}
			} while (depth > 0);
		}

		// Tag octet (tag < 15) and extended length; returns the next index
		public static int WriteTag(byte[] buffer, int i, int tag, bool context, uint length)
		{
			byte octet = (byte)((tag << 4) | (context ? 0x08 : 0x00));
			if (length < 5)
			{
				buffer[i++] = (byte)(octet | length);
				return i;
			}
			buffer[i++] = (byte)(octet | 5);
			if (length < 254)
				buffer[i++] = (byte)length;
			else if (length < 65536)
			{
				buffer[i++] = 254;
				buffer[i++] = (byte)(length >> 8);
				buffer[i++] = (byte)length;
			}
			else
			{
				buffer[i++] = 255;
				buffer[i++] = (byte)(length >> 24);
				buffer[i++] = (byte)(length >> 16);
				buffer[i++] = (byte)(length >> 8);
				buffer[i++] = (byte)length;
			}
			return i;
		}

		// Unsigned in the fewest octets; returns the next index
		public static int WriteUnsigned(byte[] buffer, int i, int tag, bool context, uint value)
		{
			int n = value < 0x100 ? 1 : value < 0x10000 ? 2 : value < 0x1000000 ? 3 : 4;
			i = WriteTag(buffer, i, tag, context, (uint)n);
			for (int k = n - 1; k >= 0; k--)
				buffer[i++] = (byte)(value >> (8 * k));
			return i;
		}
	}


	namespace Exceptions
	{
		// Thrown by the decoders when a packet ends inside a field they must read
		public class PacketTruncatedException : Exception
		{
			public PacketTruncatedException()
				: base("BACnet packet truncated")
			{
			}
		}
	}
}
