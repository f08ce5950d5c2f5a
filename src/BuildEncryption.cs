/*
 * Produces and checks RSA signatures for update data. EmbedPublicKey exports the public half of a
 * named container's key pair into a text asset under Resources. VerifySignedHash later loads that
 * asset to check a SHA-1 signature and returns an ErrorType value cast to int, so the asset must
 * be written before a build.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;
using System.IO;

public class BuildEncryption : ScriptableObject
{
    public static void EmbedPublicKey()
    {
        var cspParams = new CspParameters();
        cspParams.KeyContainerName = "RobocraftContainer";
        // Opening a named container loads the key pair stored there, or creates and keeps a new
        // one, so repeated exports give the same key.
        var rsaProvider = new RSACryptoServiceProvider(cspParams);
        // Passing false leaves out the private parameters.
        string publicOnlyKeyXml = rsaProvider.ToXmlString(false);
        using (StreamWriter writer = File.CreateText("Assets/Resources/public.txt")) {
            writer.WriteLine(publicOnlyKeyXml);
        }
    }

    public static int VerifySignedHash(byte[] dataToVerify, byte[] signedData)
    {
        /*
         * Verifies the signed data against the embedded public key
         * Exceptions and incorrect verification both cause errors (1 or 2)
        */
        try
        {
            var rsaCSP = new RSACryptoServiceProvider();
            // Resources.Load drops the folder and extension, so "public" names the file
            // EmbedPublicKey wrote.
            rsaCSP.FromXmlString((Resources.Load("public") as TextAsset).text);

            bool result = rsaCSP.VerifyData(dataToVerify, new SHA1CryptoServiceProvider(), signedData);
            if (result)
            {
                return (int)ErrorType.NoError;
            }
            else
            {
                return (int)ErrorType.UpdateCheckError;
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Something went wrong during verification of hash");
            Debug.LogError(e.GetType());
            Debug.LogError(e.Message);
            Debug.LogError(e.StackTrace);
            return (int)ErrorType.ExceptionEncounteredError;
        }
    }
}
