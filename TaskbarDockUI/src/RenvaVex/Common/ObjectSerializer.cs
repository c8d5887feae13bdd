/*
 * Converts objects to and from XML with XmlSerializer, reading from a file, an XmlDocument, a
 * stream or a string, and writing to a file or a string. The file and string readers first parse
 * the text into an XmlDocument with external resource resolution turned off. They then hand its
 * root element to the serializer.
 */
namespace RenvaVex.Common
{
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    public class ObjectSerializer
    {
        /// <summary>
        /// Returns null instead of throwing when the file is missing; parse or type errors from
        /// Load and the serializer still reach the caller.
        /// </summary>
        public static object Deserialize(System.Type type, string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            return Deserialize(type, doc);
        }

        public static object Deserialize(System.Type type, XmlDocument xmlDoc)
        {
            object Result;
            using (XmlNodeReader reader = new XmlNodeReader(xmlDoc.DocumentElement))
            {
                XmlSerializer serializer = new XmlSerializer(type);
                Result = serializer.Deserialize(reader);
            }
            return Result;
        }

        public static object Deserialize(System.Type type, Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(type);
            return serializer.Deserialize(stream);
        }

        public static object DeserializeFromString(System.Type type, string xml)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            object Result;
            // Drops any text before the first '<', such as whitespace or a byte-order mark; a
            // string that already starts with '<', or has none, is left as is.
            int index = xml.IndexOf("<");
            if (index > 0)
            {
                xml = xml.Substring(index);
            }
            xmlDoc.LoadXml(xml);
            using (XmlNodeReader reader = new XmlNodeReader(xmlDoc.DocumentElement))
            {
                XmlSerializer serializer = new XmlSerializer(type);
                Result = serializer.Deserialize(reader);
            }
            return Result;
        }

        /// <summary>
        /// Creates or overwrites the file and uses the runtime type of obj, so obj must not be
        /// null.
        /// </summary>
        public static void Serialize(object obj, string path)
        {
            using (TextWriter writer = new StreamWriter(path))
            {
                XmlSerializer serializer = new XmlSerializer(obj.GetType());
                serializer.Serialize(writer, obj);
            }
        }

        public static string SeralizeToString(object obj)
        {
            MemoryStream w = new MemoryStream();
            XmlSerializer xs = new XmlSerializer(obj.GetType());
            // The XML is written as UTF-8 bytes and decoded back into a string, so the declaration
            // the writer emits names UTF-8.
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            XmlTextWriter xtw = new XmlTextWriter(w, encoding);
            xs.Serialize(xtw, obj);
            w = (MemoryStream) xtw.BaseStream;
            return encoding.GetString(w.ToArray());
        }
    }
}
