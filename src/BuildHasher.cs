/*
 * Fingerprints a file by reading it whole and joining the Base64 SHA-1 digest of its bytes with
 * their Base64 MD5 digest.
 */
using UnityEngine;
using System;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;

public class BuildHasher : ScriptableObject
{
    static object _locker = new object();
     
    public static string HashFile(string asset)
    {
        FileStream fs = new FileStream(asset, FileMode.Open, FileAccess.Read);

        // The whole file is held in memory, and Convert.ToInt32 throws for lengths above int
        // range.
        byte[] buffer = new byte[fs.Length];
        lock (_locker)
        {
            fs.Read(buffer, 0, Convert.ToInt32(fs.Length));
        }
        fs.Close();
        var sha1 = new SHA1CryptoServiceProvider(); 
        
        // SHA-1's 20 bytes give 28 Base64 characters and MD5's 16 give 24, so every result is 52
        // characters long.
        string hash = Convert.ToBase64String(sha1.ComputeHash(buffer));

        var md5 = new MD5CryptoServiceProvider();

        hash += Convert.ToBase64String(md5.ComputeHash(buffer));

        return hash;

    }
}
