/*
 * Serves a temporary copy of stubs/content, with a published patch set, through the local Server
 * set as the default web proxy, so the launcher's requests to the example hosts are answered from
 * that copy. Each test opens a LauncherScreen in a fresh install folder, steps frames with
 * PlayerLoop, and checks the screen and the files. Tests that break a served file restore it in
 * finally, since all of them share one served folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.GZip;
using SerializationUtilities;
using UnityEngine;
using Xunit;

// A copy of stubs/content with a published patch set, served once for all tests through the proxy setting.
public static class Served
{
    /// <summary>
    /// Built before its first read, so the copy is made, published and served once per test run.
    /// </summary>
    public static readonly string Folder = Serve();

    static string Serve()
    {
        string content = Path.Combine(Path.GetDirectoryName(Application.dataPath), "stubs", "content");
        string folder = Path.Combine(Path.GetTempPath(), "served-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(content, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(folder + file.Substring(content.Length)));
            File.Copy(file, folder + file.Substring(content.Length));
        }
        Publish(folder);
        // Port 0 lets the system pick a free port, which port then reads back.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + new Server(folder, 0).port);
        return folder;
    }

    public static void Publish(string folder)
    {
        // Each call signs with a newly made key and rewrites public.txt, so the list, signature
        // and key always come from one call; a test that changes game files must publish again.
        Server.Publish(folder + "/game", folder + "/cdn.example", folder + "/cdn-alt.example");
    }

    public static string Cdn(string host, string file)
    {
        // Publish stores names with spaces replaced by underscores, so such names must be passed
        // that way.
        return Path.Combine(Folder, host, "compressedassets/ClientBuild", file);
    }

    // The launcher's screen in the install folder, with the ping setting pointed at this machine.
    public static LauncherScreen Open(string install = null, string pingAddress = "127.0.0.1")
    {
        PlayerLoop.Clear();
        install = install ?? Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(install);
        // The install folder becomes the current directory, so the tests' relative paths point
        // into it.
        Directory.SetCurrentDirectory(install);
        PlayerPrefs.SetString("pingAddress", pingAddress);
        return new LauncherScreen();
    }

    public static LauncherScreen Launch(string install = null, string pingAddress = "127.0.0.1")
    {
        var screen = Open(install, pingAddress);
        // Gives up after the limit of 30, with the screen's Show() text as the failure message.
        Assert.True(PlayerLoop.Run(() => screen.settled, 30), screen.Show());
        return screen;
    }

    public static void Retry(LauncherScreen screen)
    {
        screen.errorDialog.retryButton.SendMessage("OnClick");
        // The dialog must close at once on the click, before any frame runs.
        Assert.False(screen.errorDialog.gameObject.activeSelf);
        Assert.True(PlayerLoop.Run(() => screen.settled, 30));
        Assert.True(screen.startButton.isEnabled, screen.Show());
    }

    public static void AssertDialog(LauncherScreen screen, Stages stage)
    {
        Assert.True(screen.errorDialog.gameObject.activeSelf, screen.Show());
        // The title and progress text must both be that stage's entries, indexed by the Stages
        // value, and the start button must stay off.
        Assert.Equal(Stage.Titles[(int)stage], screen.errorDialog.title.text);
        Assert.Equal(Stage.Strings[(int)stage], screen.patcher.labelProgressText.text);
        Assert.False(screen.startButton.isEnabled);
    }
}

public class LauncherTests
{
    class Faulty : MonoBehaviour
    {
        /// <summary>
        /// Throws on every frame, so the test sees whether a component's exception reaches the
        /// error dialog.
        /// </summary>
        void Update() { throw new InvalidOperationException("boom"); }
    }

    [Fact]
    public void BringsAnEmptyInstallFolderUpToDateThenFetchesOnlyWhatChangedAndDeletesWhatIsNotListed()
    {
        string game = Path.Combine(Served.Folder, "game");
        // Large enough that unpacking it outlasts a few frames.
        File.WriteAllBytes(game + "/assetbundles/large.bundle", new byte[8 << 20]);
        // 8 << 20 is 8,388,608 zero bytes; publishing again puts the file in the signed list, and
        // the finally block deletes it and publishes once more.
        Served.Publish(Served.Folder);
        try
        {
            var screen = Served.Launch();
            Assert.True(screen.startButton.isEnabled, screen.Show());
            Assert.Equal(Stage.Strings[(int) Stages.AllDone], screen.patcher.labelProgressText.text);
            Assert.Equal(1f, screen.patcher.progressBar.sliderValue);
            Assert.Equal("Version Found:0.12.1034", screen.patcher.versionNumber.text);
            Assert.Equal("http://cdn.example/", PlayerPrefs.GetString("mainCDN"));
            // Every served game file must equal the file at the same relative path in the install
            // folder.
            foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(file.Substring(game.Length + 1)));
        }
        finally
        {
            File.Delete(game + "/assetbundles/large.bundle");
            Served.Publish(Served.Folder);
        }

        string install = Directory.GetCurrentDirectory();
        // Without the compressed folder, a launch on an up-to-date install must not create it
        // again, because nothing is downloaded.
        Directory.Delete("compressed", true);
        Assert.True(Served.Launch(install).startButton.isEnabled);
        Assert.False(Directory.Exists("compressed"));

        string dataFolder = Path.GetFileName(Directory.GetDirectories(game).Single(d => d.EndsWith("_Data")));
        File.WriteAllText("readme.txt", "changed");
        File.WriteAllText("assetbundles/ui/obsolete.bundle", "old");
        File.WriteAllText(dataFolder + "/obsolete.txt", "old");
        // There is one changed file and two unlisted ones: only readme.txt may be downloaded into
        // compressed, its served text restored, and both unlisted files deleted.
        Assert.True(Served.Launch(install).startButton.isEnabled);
        Assert.Equal(new[] { "compressed/readme.txt" }, Directory.GetFiles("compressed", "*", SearchOption.AllDirectories));
        Assert.Equal(File.ReadAllText(game + "/readme.txt"), File.ReadAllText("readme.txt"));
        Assert.False(File.Exists("assetbundles/ui/obsolete.bundle"));
        Assert.False(File.Exists(dataFolder + "/obsolete.txt"));
    }

    [Fact]
    public void StartButtonStartsTheGameOnlyOnceEnabled()
    {
        var screen = Served.Open();
        // The script only creates a file named started; chmod makes it runnable.
        File.WriteAllText("game.sh", "#!/bin/sh\ntouch started\n");
        Process.Start("chmod", "+x game.sh").WaitForExit();
        screen.startButton.appPath = Path.GetFullPath("game.sh");
        // Open does not wait, so this click comes before the screen settles and must start
        // nothing.
        screen.startButton.gameObject.SendMessage("OnClick");
        Assert.True(PlayerLoop.Run(() => screen.settled, 30));
        Assert.False(File.Exists("started"));
        screen.startButton.gameObject.SendMessage("OnClick");
        Assert.True(PlayerLoop.Run(() => File.Exists("started"), 5));
    }

    [Fact]
    public void NewsAndCarouselAreFilledFromTheServedFilesAndOpenTheirLinks()
    {
        var screen = Served.Open();
        screen.starter.numberOfFeeds = 1;
        var carousel = screen.carouselPanel.GetComponent<CarouselManager>();
        // Short carousel timings let a full cycle fit within waits of 2.
        carousel.timeOnScreen = 0.3f;
        carousel.crossFadeTime = 0.1f;
        Assert.True(PlayerLoop.Run(() => screen.Entries(screen.newsPanel).Length == 1 && screen.Entries(screen.carouselPanel).Length == 3, 10));

        var news = screen.Entries(screen.newsPanel)[0];
        Assert.Equal("Patch notes \u2013 week 12", news.GetComponentInChildren<RSSButton>().title.text);
        Assert.Equal("We've fixed the bugs you reported.", news.GetComponentInChildren<RSSButton>().body.text);
        news.gameObject.SendMessage("OnClick");
        Assert.Equal("http://gamesite.example/patch-notes-12", Application.openedURLs.Last());

        var images = screen.Entries(screen.carouselPanel);
        // Entry 0 is left out and the links are sorted, so the order in which the images arrive
        // does not matter.
        Assert.Equal(new[] { "http://gamesite.example/one", "http://gamesite.example/two" },
            images.Skip(1).Select(i => i.GetComponentInChildren<OpenOnClick>().url).OrderBy(u => u));
        Assert.Equal(new[] { 8f, 4f }, new[] { images[1].localScale.x, images[1].localScale.y });
        // For entries 1, 2 and 0 in turn, that entry's alpha must become 1 and all others 0, which
        // checks both the fade and the cycle order.
        foreach (var shown in new[] { 1, 2, 0 })
            Assert.True(PlayerLoop.Run(() => images.Select(i => i.GetComponent<UITexture>().alpha).SequenceEqual(images.Select((i, n) => n == shown ? 1f : 0f)), 2));
        images[2].gameObject.SendMessage("OnClick");
        Assert.Equal(images[2].GetComponent<OpenOnClick>().url, Application.openedURLs.Last());
    }

    [Fact]
    public void RunningUpdaterStopsTheLauncherUntilItHasEnded()
    {
        string install = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(install);
        // A copy of /bin/sleep named updateprocess, running for 60, is the running updater the
        // launcher must wait for.
        File.Copy("/bin/sleep", install + "/updateprocess");
        var updater = Process.Start(install + "/updateprocess", "60");
        LauncherScreen screen;
        try
        {
            screen = Served.Launch(install);
            Served.AssertDialog(screen, Stages.UpdaterIsRunning);
            // A retry while it runs must leave the same dialog; once it is killed and has exited,
            // Retry must reach an enabled start button.
            screen.errorDialog.retryButton.SendMessage("OnClick");
            PlayerLoop.Run(() => false, 0.2);
            Served.AssertDialog(screen, Stages.UpdaterIsRunning);
        }
        finally
        {
            updater.Kill();
            updater.WaitForExit();
        }
        Served.Retry(screen);
    }

    [Fact]
    public void NoAnswerToThePingShowsTheWarningAndItsRetryGoesOn()
    {
        // "no-address" gets no ping answer, so the warning shows, yet its Retry still ends with
        // the start button enabled.
        var screen = Served.Launch(null, "no-address");
        Served.AssertDialog(screen, Stages.ConnectedToInternet);
        Served.Retry(screen);
    }

    [Fact]
    public void UnreadableConfigFallsBackToTheStoredCdnElseShowsTheError()
    {
        string config = Path.Combine(Served.Folder, "config.example/launcherconfig.xml"), text = File.ReadAllText(config);
        File.WriteAllText(config, "not xml");
        try
        {
            var screen = Served.Launch();
            Served.AssertDialog(screen, Stages.ConfigPatcherNotFound);
            // With a stored CDN and the same install, the launcher gets past the unreadable config
            // and stops at BuildVersionNotFound instead.
            PlayerPrefs.SetString("mainCDN", "http://cdn.example/");
            screen = Served.Launch(Directory.GetCurrentDirectory());
            Served.AssertDialog(screen, Stages.BuildVersionNotFound);
        }
        finally
        {
            File.WriteAllText(config, text);
        }
    }

    [Fact]
    public void NewerLauncherShowsTheUpdatePanelAndStopsAllTasks()
    {
        string version = Path.Combine(Served.Folder, "cdn.example/patcherversion.txt");
        File.WriteAllText(version, "2");
        try
        {
            var screen = Served.Launch();
            Served.AssertDialog(screen, Stages.OutdatedPatcher);
            Assert.False(screen.errorDialog.retryButton.activeSelf);
            // After 0.5 more of frames the progress text is still the outdated message, so no
            // other task has gone on.
            PlayerLoop.Run(() => false, 0.5);
            Assert.Equal(Stage.Strings[(int)Stages.OutdatedPatcher], screen.patcher.labelProgressText.text);
        }
        finally
        {
            File.WriteAllText(version, "1");
        }
    }

    [Fact]
    public void BadSignatureShowsTheFileSignatureError()
    {
        string signature = Path.Combine(Served.Folder, "cdn.example/compressedassets/hash.sign");
        byte[] good = File.ReadAllBytes(signature), bad = (byte[])good.Clone();
        // One bit is flipped in byte 10 of the main CDN's signature.
        bad[10] ^= 1;
        File.WriteAllBytes(signature, bad);
        try { Served.AssertDialog(Served.Launch(), Stages.SignatureNotValid); }
        finally { File.WriteAllBytes(signature, good); }
    }

    [Fact]
    public void CorruptDownloadShowsTheInstallationErrorAndItsRetryInstallsAgain()
    {
        string main = Served.Cdn("cdn.example", "readme.txt"), alt = Served.Cdn("cdn-alt.example", "readme.txt");
        byte[] good = File.ReadAllBytes(main);
        // A valid gzip that unpacks to three bytes instead of readme.txt is served from both CDNs,
        // so every fetch of that file fails.
        var packed = new MemoryStream();
        using (var gzip = new GZipOutputStream(packed))
            gzip.Write(new byte[] { 1, 2, 3 }, 0, 3);
        byte[] corrupt = packed.ToArray();
        File.WriteAllBytes(main, corrupt);
        File.WriteAllBytes(alt, corrupt);
        try
        {
            var screen = Served.Launch();
            Served.AssertDialog(screen, Stages.DecompressError);
            // With the cached copy gone, the retry downloads the corrupt file again and fails the
            // same way.
            File.Delete("compressed/readme.txt");
            screen.errorDialog.retryButton.SendMessage("OnClick");
            Assert.True(PlayerLoop.Run(() => screen.settled, 30));
            Served.AssertDialog(screen, Stages.DecompressError);
            // With the good packed bytes in compressed, the retry succeeds even though both CDNs
            // still serve the corrupt file.
            File.WriteAllBytes("compressed/readme.txt", good);
            Served.Retry(screen);
        }
        finally
        {
            File.WriteAllBytes(main, good);
            File.WriteAllBytes(alt, good);
        }
    }

    [Fact]
    public void FileMissingOnTheMainCdnIsFetchedFromTheAlternativeOne()
    {
        string main = Served.Cdn("cdn.example", "assetbundles/ui/menu.bundle");
        // The file is moved away on the main CDN only, so the installed bundle must come from
        // cdn-alt.example.
        File.Move(main, main + ".away");
        try
        {
            Assert.True(Served.Launch().startButton.isEnabled);
            Assert.True(File.Exists("assetbundles/ui/menu.bundle"));
        }
        finally
        {
            File.Move(main + ".away", main);
        }
    }

    [Fact]
    public void AnUnexpectedExceptionShowsTheErrorDialog()
    {
        var screen = Served.Open();
        new GameObject("Faulty").AddComponent<Faulty>();
        PlayerLoop.Update(0.01f);
        Assert.True(screen.errorDialog.gameObject.activeSelf);
        Assert.Contains("boom", screen.errorDialog.message.text);
    }

    [Fact]
    public void FailedDownloadCallsTheCriticalErrorWithARetryThatDownloadsAgain()
    {
        string later = Path.Combine(Served.Folder, "cdn.example/later.txt");
        PlayerLoop.Clear();
        string text = null;
        Action retry = null;
        Stages failed = Stages.AllDone;
        // later.txt does not exist yet, so the download fails and the callback gets the failure
        // stage and a retry action while the task stays unfinished.
        var task = new DownloadFileTask(Stages.FileSize, Stages.FileSizeNotFound, "later.txt",
            (stage, again) => { failed = stage; retry = again; }, t => text = t);
        task.Execute(new URLData { mainCDNURL = "http://cdn.example/" });
        Assert.True(PlayerLoop.Run(() => retry != null, 5));
        Assert.Equal(Stages.FileSizeNotFound, failed);
        Assert.False(task.isDone);
        File.WriteAllText(later, "here");
        // The retry downloads again and hands the text to the done callback.
        retry();
        Assert.True(PlayerLoop.Run(() => task.isDone && text != null, 5));
        Assert.Equal("here", text);
        File.Delete(later);
    }

    [Fact]
    public void UtilitiesReadGZippedXml()
    {
        var gzip = new MemoryStream();
        using (var stream = new GZipOutputStream(gzip))
            new XmlSerializer(typeof(string[])).Serialize(stream, new[] { "x", "y" });
        // Gzipped XML of a string array must read back with the same two settings.
        Assert.Equal(new[] { "x", "y" }, Utilities.ReadObjectFromStream<string[]>(new MemoryStream(gzip.ToArray()), SerializationType.XML, CompressionType.GZip));
    }
}
