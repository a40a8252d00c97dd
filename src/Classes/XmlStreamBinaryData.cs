/*
 * Carries a binary-serialisable object inside XML text by writing it through a BinaryWriter to
 * memory and encoding the bytes as Base64, and reverses that to read it back.
 */
using System;
using System.IO;
using System.Text;

namespace Galmevo.EVLibrary.Classes
{
    public class XmlStreamBinaryData
    {
        private static string FixBase64(string data)
        {
            var sb = new StringBuilder(data, data.Length);
            // Line breaks and spaces from wrapped XML text are dropped so the Base64 decoder sees
            // one run.
            sb.Replace("\r\n", string.Empty);
            sb.Replace(" ", string.Empty);
            return sb.ToString();
        }

        public static void ReadFromXml(IBinaryStreamable obj, string text)
        {
            var bytes = Convert.FromBase64String(FixBase64(text));
            using (var ms = new MemoryStream(bytes))
            using (var reader = new BinaryReader(ms))
            {
                obj.ReadBinary(reader);
            }
        }

        public static string WriteToXml(IBinaryStreamable data)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                data.WriteBinary(writer);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
