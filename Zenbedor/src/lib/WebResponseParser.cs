/*
 * Turns a JSON string into a ZenbedorWebResponse by encoding it as UTF-16 bytes and reading them
 * with DataContractJsonSerializer.
 */
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;
using Zenbedor.model;

namespace Zenbedor.lib
{
    public class WebResponseParser
    {
        public static ZenbedorWebResponse deserializeString(string jsonString)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonString)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ZenbedorWebResponse));
                return (ZenbedorWebResponse)serializer.ReadObject(stream);
            }
        }
    }
}
