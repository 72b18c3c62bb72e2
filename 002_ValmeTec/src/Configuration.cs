/*
 * Keeps the application settings in an XML file under the machine-wide application data folder.
 * The Instance property loads the settings once and caches them. On first run it writes a file
 * with the field defaults and then reads that file back, so every later access starts from disk.
 * Save writes the current values over the same file.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ValmeTec
{
    public class Configuration
    {
        static Configuration _instance;

        /// <summary>
        /// These initial values also apply when an element is missing from an existing file,
        /// because the serializer only sets the elements it finds.
        /// </summary>
        [XmlElement("Port")]
        public int Port = 8093;

        // The address the media web server listens on; "+" is every address of this machine.
        [XmlElement("ListenHost")]
        public string ListenHost = "+";

        // The licence activation service.
        [XmlElement("LicenseServer")]
        public string LicenseServer = "https://payment.vendor.example";

        public void Save()
        {
            XmlSerializer serializer = new XmlSerializer(GetType());
            string configPath = GetConfigPath();
            string xmlAsString = "";
            // The XML is built in memory first, so the file is opened for writing only after
            // serialisation succeeds, and a serialisation error leaves the existing file
            // untouched.
            using (StringWriter textWriter = new StringWriter())
            {
                serializer.Serialize(textWriter, this);
                xmlAsString = textWriter.ToString();
			}
            using (var outputStream = new StreamWriter(configPath))
            {
                outputStream.Write(xmlAsString);
                outputStream.Flush();
                outputStream.Close();
            }
        }

        public static Configuration Instance
        {
			get
            {
                if (_instance == null)
                {
                    Configuration serializingConfig = new Configuration();
                    XmlSerializer serializer = new XmlSerializer(serializingConfig.GetType());
                    string configPath = GetConfigPath();
                    // With no file yet, a default instance is saved, and saving needs the folder
                    // to exist first.
                    if (!File.Exists(configPath))
                    {
                        string appDataFolder = GetAppDataFolder();
                        if (!File.Exists(appDataFolder))
                        {
                            Directory.CreateDirectory(appDataFolder);
                        }
                        serializingConfig.Save();
                    }
                    // The cached instance always comes from the file, even right after the
                    // defaults were written.
                    using (StreamReader reader = new StreamReader(configPath))
                    {
                        _instance = (Configuration)serializer.Deserialize(reader);
                        reader.Close();
                    }
                }
                return _instance;
            }
        }

		/// <summary>
		/// This is a ValmeTec folder inside the common application data folder, which all users of
		/// the machine share.
		/// </summary>
		static string GetAppDataFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValmeTec");
        }

		static string GetConfigPath()
        {
            return Path.Combine(GetAppDataFolder(), "Config.xml");
        }
	}
}
