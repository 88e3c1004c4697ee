/*
 * Turns an object into XML text with XmlSerializer and back, so a type like BackupProfile can
 * round-trip through a string.
 */
namespace TorraDex.SqlAzureBackup.Client.Code
{
    public static class Extensions
    {
        public static string AsXmlString(this object self)
        {
            // Uses the runtime type, so a derived object keeps its own members; a null self throws
            // here.
            var ser = new System.Xml.Serialization.XmlSerializer(self.GetType());
            using (var mem = new System.IO.MemoryStream())
            {
                // serialize the object
                ser.Serialize(mem, self);
                // Rewinds so the reader starts at the first byte.
                mem.Seek(0, System.IO.SeekOrigin.Begin);

                using (var sr = new System.IO.StreamReader(mem))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public static T AsObjectFromXml<T>(this string self)
        {
            var ser = new System.Xml.Serialization.XmlSerializer(typeof(T));

            return (T)ser.Deserialize(new System.IO.StringReader(self));
        }
    }
}
