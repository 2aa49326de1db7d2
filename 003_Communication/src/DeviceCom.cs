/*
 * Serializable description of one BACnet device: identity strings, its BACnet address and IP, and
 * a Marked flag. ComOpen uses the first Marked entry in the configuration's Devices as the BACnet
 * target. Update refreshes only the descriptive strings and leaves Marked, Instance, Address and
 * IP unchanged.
 */
using System;

namespace Communication
{
    [Serializable]
    public class DeviceCom
    {
        public bool Marked;
        public uint Instance;
        public string Name;
        public string Firmware;
        public string Model;
        public string Software;
        public string Description;
        public BACnet.BACNET_ADDRESS Address;
        public string IP;


        public DeviceCom(bool marked, uint instance, string name, string firmware, string model, string software, string description, BACnet.BACNET_ADDRESS address, string ip)
        {
            Marked = marked;
            Instance = instance;
            Name = name;
            Firmware = firmware;
            Model = model;
            Software = software;
            Description = description;
            Address = address;
            IP = ip;
        }

        public void Update(string name, string firmware, string model, string software, string description)
        {
            Name = name;
            Firmware = firmware;
            Model = model;
            Software = software;
            Description = description;
        }
    }
}
