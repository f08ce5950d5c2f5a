using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

/// <summary>
/// A dictionary that BinaryFormatter writes and reads.
/// </summary>
[Serializable]
public class SerializableDictionary<TKey, TVal> : Dictionary<TKey, TVal>
{
    public SerializableDictionary()
    {
    }

    protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}

/// <summary>
/// A file's BuildHasher hash and its size in bytes.
/// </summary>
[Serializable]
public struct HashInfo
{
    public string hash;
    public int fileSize;
}
