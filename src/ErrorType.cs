/// <summary>
/// The answers of BuildEncryption.VerifySignedHash.
/// </summary>
public enum ErrorType
{
    NoError = 0,
    UpdateCheckError = 1,
    ExceptionEncounteredError = 2
}
