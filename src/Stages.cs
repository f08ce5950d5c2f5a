/*
 * Names the stages and outcomes as one enum. The values count up from zero in declaration order,
 * so adding a member in the middle changes the number of every member after it.
 */
using UnityEngine;
using Svelto.Tasks;


public enum Stages
{
    Hashing, CheckingGameRunning, ConfigFile, PatcherVersion, 
    GameVersion, FileSize, Signature, Validity, CheckingLocalFiles, 
    Patching, Installing, FileMismatch, AllDone, HashNotFound,
    FileSizeNotFound, BuildVersionNotFound, SignatureNotValid, VerificationFailed, CouldNotHashFile,
    CouldNotUpdateFile, PatcherVersionNotFound, OutdatedPatcher, ConfigPatcherNotFound, FileMismatchOnServer,
    GameIsRunning, UpdaterIsRunning, ProcessCheckError, DecompressError, DownloadError, ConnectedToInternet    
    
}
