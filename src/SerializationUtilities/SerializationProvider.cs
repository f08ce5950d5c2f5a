using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;

namespace SerializationUtilities
{
    /// <summary>
    /// None means data is written without compression.
    /// </summary>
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
}
