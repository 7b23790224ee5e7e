using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ToolControlSystem
{
    /// <summary>
    /// Reads and writes settings objects as XML files. Reading refuses DTDs and external entities;
    /// a missing file reads as a new object; writing replaces the file only once the new content is
    /// complete.
    /// </summary>
    public static class XmlReaderSafe
    {
        public static T ReadFromXmlFile<T>(string path) where T : new()
        {
            if (!File.Exists(path))
            {
                return new T();
            }
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(path, settings))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static void WriteToXmlFile<T>(T obj, string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            string temporary = path + ".tmp";
            using (var writer = XmlWriter.Create(temporary, new XmlWriterSettings { Indent = true }))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
            }
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
    }
}
