/*
 * Reads typed objects from streams and copies stream data. Each read can first pass the stream
 * through a BZip2 or GZip decompressor and then turns the bytes into an object with either
 * XmlSerializer or BinaryFormatter. DecompressGZip inflates one stream into another.
 * WriteStreamToFileStream writes the whole contents of a memory stream to a file.
 */
using System.IO;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;

namespace SerializationUtilities
{
    public enum CompressionType
    {
        BZip,
        GZip,
        None
    }

    public enum SerializationType
    {
        XML,
        Binary
    }
    public static class Utilities
    {
        public static T ReadObjectFromStream<T>(Stream stream, SerializationType serialization,
            CompressionType compression)
        {
            // With CompressionType.None, the caller's stream is read directly.
            Stream input = stream;
            if (compression == CompressionType.BZip)
                input = new BZip2InputStream(stream);
            else if (compression == CompressionType.GZip)
                input = new GZipInputStream(stream);

            if (serialization == SerializationType.XML)
                return (T) new XmlSerializer(typeof(T)).Deserialize(input);
            // Any serialization value other than XML falls through to the binary formatter.
            return (T) new BinaryFormatter().Deserialize(input);
        }

        public static void DecompressGZip(Stream input, Stream output)
        {
            using (GZipInputStream gzip = new GZipInputStream(input))
            {
                // With this false, disposing the GZip wrapper leaves the input stream open for the
                // caller.
                gzip.IsStreamOwner = false;
                gzip.CopyTo(output);
            }
        }

        public static void WriteStreamToFileStream(MemoryStream memoryStream, FileStream fileStream)
        {
            // MemoryStream.WriteTo writes the whole buffer, whatever the memory stream's current
            // position.
            memoryStream.WriteTo(fileStream);
        }
    }
}
