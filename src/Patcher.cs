/*
 * Runs a game launcher's update flow in Unity. It checks connectivity, then runs a serial chain
 * that reads the CDN config, compares patcher and game versions, and verifies a signed hash list.
 * Worker threads then check every listed local file and queue the ones that fail. Those files are
 * downloaded as compressed copies, alternating between two CDNs with retries, then decompressed,
 * hash-verified and installed. Files not in the list are deleted and the start button is enabled.
 * Worker threads update shared counters under _locker, and InitBars polls them on the main thread.
 * Each failure goes through CriticalError, which pauses the chain until its retry action runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using SerializationUtilities;
using Svelto.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class Patcher : MonoBehaviour
{
    /// <summary>
    /// Per-download retry budget. Its parity also picks the CDN: 16 is even, so the first try uses
    /// the main CDN, 15 uses the alternate, 14 the main again, and so on.
    /// </summary>
    private const uint TOTAL_RETRIES = 16;

    public UISlider progressBar;
    public UILabel labelProgressText;
    public UILabel versionNumber;
    public LaunchAppOnClick startButton;
    public ErrorDialogPanel errorDialog;
    public UILabel progressMB;

    /// <summary>
    /// Maps each relative file path to its expected size and hash. It is filled from the signed
    /// hash list and drives checking, extraction and obsolete-file deletion.
    /// </summary>
    private SerializableDictionary<string, HashInfo> _hashlist;
    private List<string> _fileToDecompress;
    /// <summary>
    /// Keys carry a "ClientBuild\\" prefix in front of the hash-list path, as UpdateFile reads
    /// them.
    /// </summary>
    private Dictionary<string, uint> _fileSizes;
    /// <summary>
    /// Filled by the check threads. It is never dequeued, so its Count stays the total number of
    /// downloads and serves as the download bar's denominator.
    /// </summary>
    private ThreadSafeQueue<string> _downloads;

    /// <summary>
    /// Starts as the sum of all file sizes, and UpdateFile subtracts every file that is already
    /// valid. What remains is the byte total of the downloads, shown in MB.
    /// </summary>
    private volatile uint _totalSize;

    private bool _canUpdateDownloadBar;
    private bool _canUpdateLocalFilesChecking;
    private bool _canUpdateDecompressionBar;

    private string _currentVersion;

    private byte[] _signature;

    private readonly MultiThreadRunner _runner = new MultiThreadRunner();

    /// <summary>
    /// Guards the counters, lists and the directory cache, which worker threads touch concurrently.
    /// </summary>
    private readonly object _locker;

    private URLData _urlData;

    private volatile bool _fileChecked;
    /// <summary>
    /// Count of files extracted and verified. It is a float so the decompression bar can divide it
    /// directly.
    /// </summary>
    private volatile float _fileDecompressing;
    private TaskRoutine _initialTasks;
    private MultiThreadRunner _checkRunner;
    /// <summary>
    /// Directories already created in this run, so DirectoryInfo.Create is not repeated. It is
    /// touched under _locker.
    /// </summary>
    private readonly HashSet<string> _directoryCreated;
    private volatile int _filesLeftToCheck;
    private MultiThreadParallelTaskCollection _tasks;
    private HashSet<DisposableWWW> _downloadProgress;
    private Queue<string> _downloadsCopy;
    /// <summary>
    /// Maps each forward-slash name to its queued name. Each saved download removes its entry, and
    /// DownloadAndInstall waits until the map is empty.
    /// </summary>
    private Dictionary<string, string> _downloadsToComplete;


    public Patcher()
    {
        _directoryCreated = new HashSet<string>();
        _locker = new object();
    }

    private void Awake()
    {
        MainThreadCaller.Init();
        GenericErrorCatch.Refresh();
        GenericErrorCatch.errorDialog = errorDialog;
        progressBar.sliderValue = 0;
        // Forces an 800x600 windowed launcher window.
        Screen.SetResolution(800, 600, false);
    }

    private IEnumerator Start()
    {
        // The bundled version text must parse as an integer, because OnPatcherVersionDownloaded
        // converts it with Convert.ToInt32.
        _currentVersion = (Resources.Load("version") as TextAsset).text.Trim();

        GA.SettingsGA.Build = _currentVersion;
        Console.WriteLine("Launcher version: " + _currentVersion);

        GA.API.Design.NewEvent("Step:Start");

        // Returning the ping iterator lets Unity run it as the rest of the Start coroutine.
        return PingIt();
    }

    /// <summary>
    /// Polls the ping every half second and gives up after 5 seconds; for example, after about ten
    /// polls with no reply itsAllRight turns false. On failure, ExecuteSteps is used as the retry
    /// action, so a retry runs the whole sequence anyway.
    /// </summary>
    private IEnumerator PingIt()
    {
        Ping pingSender = new Ping(PlayerPrefs.GetString("pingAddress", "8.8.8.8"));
        DateTime time = DateTime.UtcNow;
        bool itsAllRight = true;
        while (!pingSender.isDone && itsAllRight)
        {
            yield return new WaitForSeconds(0.5f);
            itsAllRight = (DateTime.UtcNow - time).TotalSeconds < 5;
        }

        if (itsAllRight)
        {
            Debug.Log("The launcher was able to connect to the internet");
            ExecuteSteps();
        }
        else
        {
            Debug.Log("Connection to internet failed");
            CriticalError(Stages.ConnectedToInternet, ExecuteSteps);
        }
    }

    private void ExecuteSteps()
    {
        // A retry calls this again, so the previous chain is stopped before a new one is built
        // with a fresh URLData.
        if (_initialTasks != null)
            _initialTasks.Stop();

        _urlData = new URLData();

        SerialTaskCollection seq = new SerialTaskCollection(_urlData);
        labelProgressText.text = Stage.Strings[(int) Stages.CheckingGameRunning];

        seq.Add(new CheckIfRunningTask("updateprocess", Stages.UpdaterIsRunning, CriticalError));

        // Each OnComplete sets the label for the next step, so the label always names the step in
        // progress.
        seq.Add(new CheckIfRunningTask("Robocraft", Stages.GameIsRunning, CriticalError).OnComplete((b) =>
            labelProgressText.text = Stage.Strings[(int) Stages.ConfigFile]));

        seq.Add(
            new DownloadFileTask(Stages.ConfigFile, Stages.ConfigPatcherNotFound,
                    "http://config.example/launcherconfig.xml", CriticalError, OnLauncherConfigComplete)
                .OnComplete((b) => labelProgressText.text = Stage.Strings[(int) Stages.PatcherVersion])
            );

        seq.Add(
            new DownloadFileTask(Stages.PatcherVersion, Stages.PatcherVersionNotFound, "patcherversion.txt",
                    CriticalError, OnPatcherVersionDownloaded)
                .OnComplete((b) => labelProgressText.text = Stage.Strings[(int) Stages.GameVersion])
            );

        seq.Add(
            new DownloadFileTask(Stages.GameVersion, Stages.BuildVersionNotFound, "build.txt", true, CriticalError,
                    OnGameVersionDownloaded)
                .OnComplete((b) => labelProgressText.text = Stage.Strings[(int) Stages.Signature])
            );

        // The signature must come before the hash list, because OnHashListDownloaded verifies
        // against _signature.
        seq.Add(
            new DownloadFileTask(Stages.Signature, Stages.SignatureNotValid, "compressedassets/hash.sign", CriticalError,
                    OnSignatureDownloaded)
                .OnComplete((b) => labelProgressText.text = Stage.Strings[(int) Stages.Hashing])
            );


        seq.Add(
            new DownloadFileTask(Stages.Hashing, Stages.SignatureNotValid, "compressedassets/hashlist.hsh", CriticalError,
                OnHashListDownloaded)
            );
        // This is an iterator, so its body runs only when the serial collection reaches it. By
        // then _urlData holds the CDN addresses.
        seq.Add(PrepareDownloadTasks());

        _initialTasks = TaskRunner.Instance.CreateTask(seq);
        _initialTasks.Start();

        TaskRunner.Instance.Run(InitBars());
    }

    private void OnLauncherConfigComplete(string text)
    {
        try
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text);

            // Reads mainCDN, altCDN and gameURL from the config element. A missing element throws
            // and falls through to the stored-value fallback.
            XmlNode config = doc.SelectSingleNode("//config");

            _urlData.mainCDNURL = config["mainCDN"].InnerText;
            _urlData.altCDNURL = config["altCDN"].InnerText;
            _urlData.gameURL = config["gameURL"].InnerText;
            GA.SettingsGA.CustomArea = _urlData.mainCDNURL;

            PlayerPrefs.SetString("mainCDN", _urlData.mainCDNURL);

            // Returning here skips the fallback below, which runs only after an exception.
            return;
        }
        catch (Exception e)
        {
            Debug.LogError("Something went wrong during the deserialization of the launcher config");
            Debug.LogError(e.GetType());
            Debug.LogError(e.Message);
            Debug.LogError(e.StackTrace);
        }

        // The fallback uses the last stored main CDN for both CDNs. With nothing stored, the error
        // dialog is shown and its retry restarts everything.
        if (PlayerPrefs.HasKey("mainCDN"))
        {
            Debug.LogWarning("impossible to download the config, falling back to the stored values");
            _urlData.mainCDNURL = PlayerPrefs.GetString("mainCDN");
            _urlData.altCDNURL = PlayerPrefs.GetString("mainCDN");
        }
        else
            CriticalError(Stages.ConfigPatcherNotFound, ExecuteSteps);
    }

    private void OnGameVersionDownloaded(string result)
    {
        try
        {
            string text = result.Trim();
            // Takes the text after the last dot; for example, "1.2.345" gives "345". With no dot,
            // LastIndexOf returns -1 and the whole text is kept.
            string build = text.Substring(text.LastIndexOf(".") + 1);
            _urlData.currentBuild = "Robocraft" + build;
            string last = PlayerPrefs.GetString("lastbuild");
            // The analytics event fires only when the build differs from the last one stored. If
            // the build is not a number, TryParse leaves buildversion at 0.
            if (last != _urlData.currentBuild)
            {
                PlayerPrefs.SetString("lastbuild", _urlData.currentBuild);
                float buildversion;
                float.TryParse(build, out buildversion);
                GA.API.Design.NewEvent("Download new version", buildversion);
            }

            versionNumber.text = "Version Found:" + text;
            return;
        }
        catch (Exception e)
        {
            Debug.LogError("Something went wrong during the deserialization of the game version");
            Debug.LogError(e.GetType());
            Debug.LogError(e.Message);
            Debug.LogError(e.StackTrace);
        }

        CriticalError(Stages.BuildVersionNotFound, ExecuteSteps);
    }

    private void OnPatcherVersionDownloaded(string result)
    {
        try
        {
            int latestVersion = Convert.ToInt32(result.Trim());
            int launcher = Convert.ToInt32(_currentVersion);
            // The update window never appears in the editor. Otherwise an older launcher number
            // shows it and stops all tasks on the task runner.
            if (launcher < latestVersion && !Application.isEditor)
            {
                ShowMustUpdateWindow();
                TaskRunner.Instance.Stop();
            }
            return;
        }
        catch (Exception e)
        {
            Debug.LogError("Something went wrong during the deserialization of the patcher version");
            Debug.LogError(e.GetType());
            Debug.LogError(e.Message);
            Debug.LogError(e.StackTrace);
        }

        CriticalError(Stages.PatcherVersionNotFound, ExecuteSteps);
    }

    private void OnSignatureDownloaded(byte[] bytes)
    {
        _signature = bytes;
    }

    private void OnHashListDownloaded(byte[] bytes)
    {
        int result = BuildEncryption.VerifySignedHash(bytes, _signature);
        // Accepts a verified list, or, in the editor only, any result except an exception.
        if ((result == (int) ErrorType.NoError) ||
            (Application.isEditor && (result != (int) ErrorType.ExceptionEncounteredError)))
        {
            try
            {
                using (MemoryStream decompress = new MemoryStream(bytes))
                {
                    // The hash list is a BZip-compressed binary dictionary read from the
                    // downloaded bytes.
                    _hashlist =
                        Utilities.ReadObjectFromStream<SerializableDictionary<string, HashInfo>>(decompress,
                            SerializationType.Binary, CompressionType.BZip);
                }

                return;
            }
            catch (Exception e)
            {
                Debug.LogError("Something went wrong during download of signature");
                Debug.LogError(e.GetType());
                Debug.LogError(e.Message);
                Debug.LogError(e.StackTrace);
            }
        }

        CriticalError(Stages.SignatureNotValid, ExecuteSteps);
    }

    IEnumerator PrepareDownloadTasks()
    {
        SerialTaskCollection updateProcess = new SerialTaskCollection(_urlData);

        bool crashed = false;
        // Only construction of the steps is guarded here. CheckFiles and DownloadAndInstall are
        // iterators, so their bodies run later inside updateProcess.
        try
        {
            updateProcess.Add(new DownloadFileTask(Stages.FileSize, Stages.FileSizeNotFound, "/compressedassets/filesize.bin",
                CriticalError,
                OnDownloadFileSize));
            updateProcess.Add(CheckFiles());
            updateProcess.Add(DownloadAndInstall());
        }
        catch (Exception e)
        {
            Debug.LogError("Something went wrong during file server validation setup");
            Debug.LogError(e.GetType());
            Debug.LogError(e.Message);
            Debug.LogError(e.StackTrace);
            crashed = true;
        }

        if (!crashed)
            yield return updateProcess;
        else
        {
            CriticalError(Stages.VerificationFailed, ExecuteSteps);
            yield return null;
        }
    }

    private void OnDownloadFileSize(byte[] bytes)
    {
        try
        {
            using (MemoryStream decompress = new MemoryStream(bytes))
            {
                _fileSizes =
                    Utilities.ReadObjectFromStream<SerializableDictionary<string, uint>>(decompress,
                        SerializationType.Binary, CompressionType.BZip);
                // Reset before summing so a retry does not add twice; for example, sizes 100, 200
                // and 300 give 600.
                _totalSize = 0;
                foreach (KeyValuePair<string, uint> kvp in _fileSizes)
                    _totalSize += kvp.Value;
            }

            return;
        }
        catch (Exception e)
        {
            Debug.LogError("Something went wrong during download of signature");
            Debug.LogError(e.GetType());
            Debug.LogError(e.Message);
            Debug.LogError(e.StackTrace);
        }

        CriticalError(Stages.HashNotFound, ExecuteSteps);
    }

    private void PostDownloadSteps()
    {
        labelProgressText.text = Stage.Strings[(int) Stages.AllDone];
        startButton.Enable();
        progressBar.sliderValue = 1f;

        GA.API.Design.NewEvent("Step:Success");
        GA_Queue.ForceSubmit();
    }

    /// <summary>
    /// Lists every file under both install folders and removes each hash-list key from that list,
    /// and what remains is deleted. Keys match by exact string, so a listed file is kept only if
    /// its key is spelled the way Directory.GetFiles returns the path. An exception stops the
    /// deletions and is only logged.
    /// </summary>
    private void DeleteObsoleteFiles()
    {
        try
        {
            List<string> filesToDelete = new List<string>();
            filesToDelete.AddRange(Directory.GetFiles("assetbundles", "*.*", SearchOption.AllDirectories));
            filesToDelete.AddRange(Directory.GetFiles("Robocraft_Data", "*.*", SearchOption.AllDirectories));
            foreach (KeyValuePair<string, HashInfo> kvp in _hashlist)
                filesToDelete.Remove(kvp.Key);

            foreach (string s in filesToDelete)
                File.Delete(s);
        }
        catch (Exception e)
        {
            Debug.LogError("Something went wrong during deletion of obsolete files");
            Debug.LogError(e.GetType());
            Debug.LogError(e.Message);
            Debug.LogError(e.StackTrace);
        }
    }

    void CriticalError(Stages stage, Action retryaction)
    {
        // Adds Resume to the retry action, so after the retry the paused serial chain continues.
        if (_initialTasks != null)
            retryaction += _initialTasks.Resume;
        errorDialog.ShowPanel(Stage.Titles[(int) stage], Stage.Messages[(int) stage], retryaction);
        if (_initialTasks != null)
            _initialTasks.Pause();
        labelProgressText.text = Stage.Strings[(int) stage];
        Debug.LogError(Stage.Messages[(int) stage]);
    }

    private void ShowMustUpdateWindow()
    {
        labelProgressText.text = Stage.Strings[(int) Stages.OutdatedPatcher];
        Debug.LogError(Stage.Messages[(int) Stages.OutdatedPatcher]);
        errorDialog.ShowUpdatePanel(_currentVersion);
    }

    /// <summary>
    /// Runs for the lifetime of the launcher every 50 ms. Each updater checks its own flag, so the
    /// bar shows whichever stage has its flag set.
    /// </summary>
    IEnumerator InitBars()
    {
        while (true)
        {
            UpdateLocalFileCheckingBar();
            UpdateDownloadBar();
            UpdateDecompressionBar();

            yield return new WaitForSeconds(0.05f);
        }
    }

    private void UpdateLocalFileCheckingBar()
    {
        if (_canUpdateLocalFilesChecking && _hashlist.Count > 0)
        {
            // Checked fraction of the list; for example, 200 entries with 50 left gives 0.75 and
            // "75.0%".
            progressBar.sliderValue = (float) (_hashlist.Count - _filesLeftToCheck) / _hashlist.Count;
            progressMB.text = (progressBar.sliderValue * 100).ToString("f1") + "%";
        }
    }

    private void UpdateDecompressionBar()
    {
        if (_canUpdateDecompressionBar)
        {
            // With nothing to decompress the bar shows full. For example, 3 of 4 files gives 0.75.
            if (_fileToDecompress.Count > 0)
                progressBar.sliderValue = _fileDecompressing/_fileToDecompress.Count;
            else
                progressBar.sliderValue = 1;

            progressMB.text = (progressBar.sliderValue * 100).ToString("f1") + "%";
        }
    }

    private void UpdateDownloadBar()
    {
        if (_canUpdateDownloadBar)
        {
            if (_totalSize > 0)
            {
                float sum = 0;
                // A running download counts its progress fraction, and a finished one counts 1
                // unless it ended in error. For example, with 4 downloads, two done and one at 0.5
                // give 2.5/4 = 0.625. With 8 MiB remaining, that reads "5.0MB/8.0MB".
                foreach (var disposableWWW in _downloadProgress)
                {
                    if (!disposableWWW.isDisposed)
                        sum += disposableWWW.www.progress;
                    else if (!disposableWWW.hadError)
                        ++sum;
                }

                float factor = sum / _downloads.Count;
                progressBar.sliderValue = factor;
                progressMB.text = (_totalSize * factor / (1024.0f * 1024.0f)).ToString("f1") + "MB/";
                progressMB.text += (_totalSize / (1024.0f * 1024.0f)).ToString("f1") + "MB";
            }
            else
                progressBar.sliderValue = 1;
        }
    }

    /// <summary>
    /// Starts the threaded check and polls every 0.1 s until its completion callback sets
    /// _fileChecked.
    /// </summary>
    IEnumerator CheckFiles()
    {
        labelProgressText.text = Stage.Strings[(int) Stages.CheckingLocalFiles];
        _fileChecked = false;
        StartMultiThreadCheck();
        while (!_fileChecked)
        {
            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// Also used as the retry action when hashing fails, so the lists, the counter and the runner
    /// are recreated on each call.
    /// </summary>
    private void StartMultiThreadCheck()
    {
        _fileToDecompress = new List<string>();
        _downloads = new ThreadSafeQueue<string>();

        _canUpdateLocalFilesChecking = true;
        _filesLeftToCheck = _hashlist.Count;
        _checkRunner = new MultiThreadRunner();

        _checkRunner.StartCoroutine(UpdateFiles());
    }

    IEnumerator UpdateFiles()
    {
        // One task per hash-list entry, run in parallel on _checkRunner.
        MultiThreadParallelTaskCollection fileChecks = new MultiThreadParallelTaskCollection(_checkRunner, TOTAL_RETRIES);

        foreach (KeyValuePair<string, HashInfo> kvp in _hashlist)
            fileChecks.Add(UpdateFile(kvp.Key, kvp.Value));

        fileChecks.onComplete += () => _fileChecked = true;

        yield return fileChecks;
    }

    bool IsFileInvalid(string name, HashInfo data, FileInfo info)
    {
        string foundHash;
        // Missing files and size mismatches return before hashing, so only files of the right size
        // are hashed.
        return !info.Exists || info.Length != data.fileSize || !CheckFileValidity(name, data.hash, out foundHash);
    }

    /// <summary>
    /// Runs on a worker thread. The counter drops before the check so the progress bar advances
    /// even for failing files.
    /// </summary>
    IEnumerator UpdateFile(string name, HashInfo data)
    {
        try
        {
            FileInfo info = new FileInfo(name);
            lock (_locker) --_filesLeftToCheck;
            if (IsFileInvalid(name, data, info))
            {
                lock (_locker)
                    _fileToDecompress.Add(name);

                Console.WriteLine("file must be downloaded " + name);

                _downloads.Enqueue(name);
            }
            else
            {
                // A valid file needs no download, so its size leaves the remaining total.
                lock (_locker)
                    _totalSize -= _fileSizes["ClientBuild\\" + name];
            }
        }
        catch (Exception e)
        {
            // The error dialog is queued to the main thread, because Unity objects must be used
            // there. All checks then stop, _fileChecked stays false, and CheckFiles waits until
            // the retry's new check completes.
            MainThreadCaller.Instance.PushAction(() =>
            {
                Debug.LogError("Something went wrong during the update of the files");
                Debug.LogError(e.GetType());
                Debug.LogError(e.Message);
                Debug.LogError(e.StackTrace);
                CriticalError(Stages.CouldNotHashFile, StartMultiThreadCheck);
            });

            lock (_locker)
                _checkRunner.StopAllCoroutines();
        }

        yield return null;
    }

    /// <summary>
    /// Also the retry action for decompression errors. It resets the counter and restarts every
    /// extraction.
    /// </summary>
    void AsyncExtract()
    {
        labelProgressText.text = Stage.Strings[(int) Stages.Installing];

        _fileDecompressing = 0;
        _tasks = new MultiThreadParallelTaskCollection(_runner);

        foreach (string filename in _fileToDecompress)
            _tasks.Add(ExtractSingleFile(filename));

        _runner.StartCoroutine(_tasks);
    }

    /// <summary>
    /// Gunzips the downloaded copy into memory. The size must match the list before the file is
    /// saved and its hash checked. Only a full success increments the counter that
    /// DownloadAndInstall waits on.
    /// </summary>
    IEnumerator ExtractSingleFile(string filename)
    {
        using (MemoryStream decompress = new MemoryStream())
        {
            Exception error = null;
            try
            {
                using (FileStream stream = new FileStream("compressed/" + filename, FileMode.Open))
                    Utilities.DecompressGZip(stream, decompress);
                HashInfo data = _hashlist[filename];

                if (decompress.Length != data.fileSize ||
                    !SaveNewFile(filename, data, decompress))
                {
                    PushDecompressionError(filename, decompress.Length, data.fileSize);
                }
                else
                {
                    lock (_locker)
                        ++_fileDecompressing;
                    Console.WriteLine("File correctly saved: " + filename);
                }
            }
            catch (Exception e)
            {
                error = e;
                Debug.LogError("Impossible to decompress: " + filename);
            }

            // Reported after the catch so the stream is still open and the error is pushed once
            // here.
            if (error != null)
            {
                PushDecompressionError(error);
            }
        }

        yield return null;
    }

    /// <summary>
    /// Queues the dialog to the main thread and stops all extractions, so _fileDecompressing stops
    /// short and DownloadAndInstall waits until the retry.
    /// </summary>
    private void PushDecompressionError(string name, long streamLength, int expectedSize)
    {
        MainThreadCaller.Instance.PushAction(() =>
        {
            Debug.LogError("File corrupted is: " + name);
            Debug.LogError("decompressed size: " + streamLength);
            Debug.LogError("expected size: " + expectedSize);
            CriticalError(Stages.DecompressError, AsyncExtract);
        });
        if (_runner != null)
            _runner.StopAllCoroutines();
    }

    private void PushDecompressionError(Exception error)
    {
        MainThreadCaller.Instance.PushAction(() =>
        {
            Debug.LogError(error.Message);
            Debug.LogError(error.StackTrace);
            CriticalError(Stages.DecompressError, AsyncExtract);
        });
        if (_runner != null)
            _runner.StopAllCoroutines();
    }

    bool SaveNewFile(string name, HashInfo data, MemoryStream decompress)
    {
        try
        {
            // Folder creation and writing are locked because several extraction threads share the
            // HashSet and can target the same folders. Hashing happens outside the lock.
            lock (_locker)
            {
                CreateFolderIfNotExist(name);

                WriteFileOnHD(name, decompress);
            }

            string hash;
            if (CheckFileValidity(name, data.hash, out hash))
                return true;
            Debug.LogError("Hash Check Failed: Hash " + hash + " Valid Hash: " + data.hash);
        }
        catch (Exception e)
        {
            PushDecompressionError(e);
        }

        return false;
    }

    private void WriteFileOnHD(string name, MemoryStream decompress)
    {
        if (File.Exists(name))
        {
            // Clears read-only and other attributes first, because File.Delete fails on a
            // read-only file.
            File.SetAttributes(name, FileAttributes.Normal);
            File.Delete(name);
        }

        using (FileStream writer = new FileStream(name, FileMode.Create, FileAccess.Write))
        {
            Utilities.WriteStreamToFileStream(decompress, writer);
        }
    }

    private void CreateFolderIfNotExist(string name)
    {
        string directoryName = Path.GetDirectoryName(name);
        // A bare file name has an empty directory name and needs no folder.
        if (!string.IsNullOrEmpty(directoryName))
        {
            bool directoryAlreadyCreated = _directoryCreated.Contains(directoryName);

            if (!directoryAlreadyCreated)
            {
                DirectoryInfo directory = new DirectoryInfo(directoryName);
                directory.Create();
                _directoryCreated.Add(directoryName);
            }
        }
    }

    private bool CheckFileValidity(string name, string validHash, out string hash)
    {
        hash = BuildHasher.HashFile(name);
        // Ordinal comparison, so the hashes must match exactly, including case. The computed hash
        // goes out for logging.
        return string.CompareOrdinal(hash, validHash) == 0;
    }

    IEnumerator DownloadAndInstall()
    {
        InitializeDownloads();

        // With no downloads the map starts empty and this loop ends at once.
        while (_downloadsToComplete.Count > 0)
            yield return new WaitForSeconds(0.1f);

        _canUpdateDownloadBar = false;
        _canUpdateDecompressionBar = true;

        AsyncExtract();

        // Waits until every queued file is extracted. After an error it keeps waiting until the
        // retried extraction succeeds.
        while (_fileDecompressing != _fileToDecompress.Count)
            yield return new WaitForSeconds(0.1f);

        DeleteObsoleteFiles();

        PostDownloadSteps();
    }

    private void InitializeDownloads()
    {
        _downloadsToComplete = new Dictionary<string, string>();
        if (_downloads.Count > 0)
        {
            _downloadProgress = new HashSet<DisposableWWW>();

            // Downloads consume this copy, so _downloads keeps its full count for the progress
            // bar.
            _downloadsCopy = new Queue<string>(_downloads);
            foreach (string s in _downloads)
                _downloadsToComplete.Add(GenerateName(s), s);

            _canUpdateLocalFilesChecking = false;
            _canUpdateDownloadBar = true;
            progressBar.sliderValue = 0;

            // Starts six download chains. Each successful download starts the next one, so at most
            // six run at a time.
            TaskRunner.Instance.Run(DownloadNewFile());
            TaskRunner.Instance.Run(DownloadNewFile());
            TaskRunner.Instance.Run(DownloadNewFile());
            TaskRunner.Instance.Run(DownloadNewFile());
            TaskRunner.Instance.Run(DownloadNewFile());
            TaskRunner.Instance.Run(DownloadNewFile());
        }
    }

    /// <summary>
    /// Not an iterator, so the dequeue happens at once, and returning null ends the chain when the
    /// queue is empty. For example, "a\\b c.dat" becomes "a/b c.dat" with URL
    /// "compressedassets/ClientBuild/a/b_c.dat".
    /// </summary>
    IEnumerator DownloadNewFile()
    {
        if (_downloadsCopy.Count == 0)
        {
            return null;
        }

        string name = GenerateName(_downloadsCopy.Dequeue());
        string url = "compressedassets/ClientBuild/" + name.Replace(" ", "_");
        return DownloadFromURL(name, url, TOTAL_RETRIES);
    }

    private string GenerateName(string filename)
    {
        return filename.Replace("\\", "/");
    }

    IEnumerator DownloadFromURL(string filename, string url, uint retries)
    {
        // With zero retries nothing is downloaded.
        if (retries > 0)
        {
            // The relative URL is kept for retries so the CDN prefix is not added twice.
            string originalURL = url;

            url = FetchFinalURL((retries & 1u)==0u, url);
            labelProgressText.text = Stage.Strings[(int) Stages.Patching];
            string destinationFile = "compressed/" + filename;
            CreateFolderIfNotExist(destinationFile);

            Console.WriteLine("start new download: " + url + " retry " + retries);

            DisposableWWW download = new DisposableWWW(url);
            _downloadProgress.Add(download);

            // A watchdog runs while the request is pending and is stopped once it ends.
            TaskRoutine checkIfStuck = TaskRunner.Instance.CreateTask(CheckIfStuck(download));
            checkIfStuck.Start();
            yield return download.www;
            checkIfStuck.Stop();

            DownloadComplete(download, filename, destinationFile, error => OnDownloadError(error, originalURL, filename, retries));
        }

        yield return null;
    }

    /// <summary>
    /// Every 5 seconds it compares progress with the previous reading. If there is no change,
    /// including a download still at 0 after the first 5 seconds, it disposes the download with an
    /// error.
    /// </summary>
    IEnumerator CheckIfStuck(DisposableWWW download)
    {
        float oldProgress = 0.0f;

        while (!download.www.isDone)
        {
            yield return new WaitForSeconds(5.0f);
            if (Math.Abs(oldProgress - download.www.progress) < float.Epsilon)
            {
                download.DisposeWithError();
                yield break;
            }

            oldProgress = download.www.progress;
        }
    }

    private string FetchFinalURL(bool main, string url)
    {
        if (main)
            return _urlData.mainCDNURL + url;
        else
            return _urlData.altCDNURL + url;
    }

    private void OnDownloadError(Exception error, string url, string filename, uint retries)
    {
        // Each failure uses one retry, and the next try switches CDN by parity. When the count
        // reaches zero, a new chain starts with the full budget and the error dialog is shown.
        retries--;
        if (retries <= 0)
        {
            TaskRunner.Instance.Run(DownloadFromURL(filename, url, TOTAL_RETRIES));
            PushDownloadError(filename, error.Message, () => { });
        }
        else
        {
            TaskRunner.Instance.Run(WaitDownloadFromURL(filename, url, retries));
            Debug.LogError("download file retry: " + url);
            Debug.LogError(error.Message);
        }
    }

    IEnumerator WaitDownloadFromURL(string filename, string url, uint retries)
    {
        yield return new WaitForSeconds(1f);
        yield return DownloadFromURL(filename, url, retries);
    }

    private void DownloadComplete(DisposableWWW www, string filename, string destinationFile, Action<Exception> action)
    {
        try
        {
            if (www.www.error != null)
                throw new Exception(www.www.error);

            SaveDownloadedFile(www, filename, destinationFile);
            Console.WriteLine("download file completed: " + www.www.url + " file left: " + _downloadsToComplete.Count);
        }
        catch (Exception e)
        {
            // A failed download leaves the progress set so the bar stops counting it. Returning
            // here skips starting a new download, because the retry continues this slot.
            _downloadProgress.Remove(www);
            action(e);
            return;
        }
        finally
        {
            // Runs on both paths, so each request is disposed exactly once here.
            www.Dispose();
        }

        TaskRunner.Instance.Run(DownloadNewFile());
    }

    private void SaveDownloadedFile(DisposableWWW www, string filename, string destinationFile)
    {
        // FileMode.CreateNew throws if the file exists, so any old copy is deleted first.
        new FileInfo(destinationFile).Delete();

        using (FileStream file = new FileStream(destinationFile, FileMode.CreateNew))
        {
            file.Write(www.www.bytes, 0, www.www.bytes.Length);
        }

        // The key is the forward-slash name. A missing key is only logged.
        if (!_downloadsToComplete.Remove(filename))
            Debug.LogWarning("Wait, What? " + filename);
    }

    void PushDownloadError(string filename, string message, Action action)
    {
        Debug.LogError("File impossible to download is: " + filename);
        Debug.LogError(message);
        CriticalError(Stages.DownloadError, action);
    }
}
