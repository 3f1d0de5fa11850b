/*
 * Loads and saves any XmlSerializer-compatible type as XML, by file path.
 */
using System.IO;
using System.Xml.Serialization;

namespace LicenseManager.Data
{
    /// <summary>
    /// Acces aux fichiers
    /// </summary>
    public class DataAccess
    {
        public T LoadXml<T>(string p_filePath)
        {
            XmlSerializer x = new XmlSerializer(typeof(T));
            // Throws if the file is missing or the XML doesn't match T; the reader is closed
            // either way.
            using (StreamReader streamReader = new StreamReader(p_filePath))
            {
                T t = (T)x.Deserialize(streamReader);
                return t;
            }
        }
    
        public void SaveXml<T>(T p_rawObj, string p_filePath)
        {
            var x = new XmlSerializer(typeof(T));
            // Creates the file, or overwrites it if it exists.
            using (StreamWriter streamWriter = new  StreamWriter(p_filePath))
            {                
                x.Serialize(streamWriter, p_rawObj);
            }
        }
    }
}
