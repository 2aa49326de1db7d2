using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Communication
{
    public class Configuration
    {
        /// <summary>
        /// Shared by the whole process. Connection reads it directly, and comDetect changes it and
        /// writes it back to disk.
        /// </summary>
        public static CurrentConfiguration Current;

        /// <summary> 
        /// To read the current configuration
        /// </summary> 
        /// <param name="filename">The name of the file  </param> 
        /// <returns>none</returns> 
        public static void readConfiguration(string filename)
        {
            // On any failure Current is replaced by a new CurrentConfiguration before the
            // exception is rethrown, so a caller can catch it and carry on with defaults.
            Stream s=null;

            try
            {
                s = File.OpenRead(filename);
                BinaryFormatter bf = new BinaryFormatter();
                // The binder limits which types the file can create. A new type in the saved
                // configuration must be added to its list, or reading fails.
                bf.Binder = new ConfigurationBinder();
                Current = (CurrentConfiguration)bf.Deserialize(s);
                
                s.Close();
            }
            catch (Exception e)
            {
                //filename not found  
                if(s!=null)
                    s.Close();
                Current = new CurrentConfiguration();
                throw e;
            }
            return;
        }


        /// <summary> 
        /// To write the current configuration
        /// </summary> 
        /// <param name="filename">The name of the file  </param> 
        /// <returns>none</returns> 
        public static void writeConfiguration(string filename)
        {
            Stream s = null;

            try
            {
                // FileMode.Create truncates an existing file rather than appending to it.
                s = File.Open(filename, FileMode.Create);
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(s, Current);
                
                s.Close();
            }
            catch (Exception e)
            {
                if(s!=null)
                    s.Close();
                throw e;
            }
            return;
        }

        /// <summary> 
        /// To delete the configuration file
        /// </summary> 
        /// <param name="filename">The name of the file  </param> 
        /// <returns>none</returns> 
        public static void deleteConfiguration(string filename)
        {
            try
            {
                // File.Delete does not raise an error when the file is already absent.
                File.Delete(filename);
            }
            catch (Exception e)
            {
                throw e;
            }
            return;
        }

        /// <summary> 
        /// Lets the configuration file make only the configuration's own types
        /// </summary> 
        class ConfigurationBinder : SerializationBinder
        {
            /// <summary>
            /// Every type stored in the file, including the types of fields, has to be listed here.
            /// </summary>
            static readonly Type[] types = { typeof(CurrentConfiguration), typeof(ComModeType), typeof(TCPUDPModeType), typeof(DeviceCom), typeof(BACnet.BACNET_ADDRESS) };

            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type type in types)
                {
                    // Only the full type name and the assembly's simple name are compared, so the
                    // assembly version is ignored.
                    if (type.FullName == typeName && type.Assembly.GetName().Name == new AssemblyName(assemblyName).Name)
                        return type;
                }
                // Any other type stops deserialization, and readConfiguration then falls back to
                // defaults.
                throw new SerializationException("Unexpected type in configuration file: " + typeName);
            }
        }

    }
}
