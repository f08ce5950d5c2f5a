/*
 * Builds the launcher scene in code, wiring the patcher, Start button, error dialog, news and
 * carousel objects to each other the way the scene does, then drives engine frames and prints a
 * text snapshot of the screen. The constructor passes Build to PlayerLoop.LoadScene, which runs it
 * at once but holds back each component's Awake until Build has returned. Main then steps frames
 * with PlayerLoop.Run, polling settled, for up to 600 seconds of real time. Show reads the labels,
 * the slider, the dialog and the children of both panels, and Main turns the Start button's state
 * into the exit code.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// The launcher's screen, made from the project's classes with their fields set as the scene sets them.
/// </summary>
public class LauncherScreen
{
    /// <summary>
    /// These fields are public so Main and Show can reach the objects Build wires; all of them are
    /// set by the time the constructor returns, because LoadScene calls Build synchronously.
    /// </summary>
    public Patcher patcher;
    public Starter starter;
    public LaunchAppOnClick startButton;
    public ErrorDialogPanel errorDialog;
    public GameObject newsPanel;
    public GameObject carouselPanel;

    public LauncherScreen()
    {
        // Going through LoadScene means each component's Awake runs only after Build has assigned
        // every field below, so no Awake sees a reference that is still null.
        PlayerLoop.LoadScene(Build);
    }

    void Build()
    {
        var dialog = new GameObject("ErrorDialog");
        errorDialog = dialog.AddComponent<ErrorDialogPanel>();
        errorDialog.title = Child<UILabel>(dialog, "Title");
        errorDialog.message = Child<UILabel>(dialog, "Message");
        // Clicking Retry sends "OnRetry" to the dialog object; SendMessage also reaches
        // ErrorDialogPanel's private OnRetry, which hides the dialog and runs the stored retry
        // action.
        var retry = Child<UIButtonMessage>(dialog, "Retry");
        retry.target = dialog;
        retry.functionName = "OnRetry";
        errorDialog.retryButton = retry.gameObject;

        var screen = new GameObject("Patcher");
        patcher = screen.AddComponent<Patcher>();
        patcher.progressBar = Child<UISlider>(screen, "ProgressBar");
        patcher.labelProgressText = Child<UILabel>(screen, "ProgressText");
        patcher.progressMB = Child<UILabel>(screen, "ProgressMB");
        patcher.versionNumber = Child<UILabel>(screen, "VersionNumber");
        // The chained assignment gives the screen and the patcher the same button, so settled and
        // Show see the Enable call that the patcher makes.
        patcher.startButton = startButton = Child<LaunchAppOnClick>(screen, "StartButton");
        // This is a relative path, so a click starts game.exe from the current working directory.
        startButton.appPath = "game.exe";
        patcher.errorDialog = errorDialog;

        // This is the template for one news item. Show expects each child of newsPanel to hold an
        // RSSButton with title and body labels plus an OpenOnClick, which is what this object
        // carries.
        var rssEntry = new GameObject("RSSEntry");
        var rssButton = rssEntry.AddComponent<RSSButton>();
        rssButton.title = Child<UILabel>(rssEntry, "Title");
        rssButton.body = Child<UILabel>(rssEntry, "Body");
        rssEntry.AddComponent<OpenOnClick>();

        // Show reads an OpenOnClick url and a UIWidget alpha from each carousel child; the
        // UITexture supplies the UIWidget, because it derives from that class.
        var carouselEntry = new GameObject("CarouselEntry");
        carouselEntry.AddComponent<UITexture>();
        carouselEntry.AddComponent<OpenOnClick>();

        newsPanel = new GameObject("NewsPanel");
        // A cell height of 120 replaces UIGrid's default of 200, so Reposition places the news
        // rows 120 units apart.
        newsPanel.AddComponent<UIGrid>().cellHeight = 120;

        carouselPanel = new GameObject("CarouselPanel");
        // The carousel panel starts with one entry of its own, whose url is set here. The url of
        // the carouselEntry template is left null.
        Child<UITexture>(carouselPanel, "FirstEntry").gameObject.AddComponent<OpenOnClick>().url = "http://gamesite.example/";
        var carousel = carouselPanel.AddComponent<CarouselManager>();
        carousel.carouselEntry = carouselEntry;
        carousel.crossFadeTime = 1;
        carousel.timeOnScreen = 5;

        starter = new GameObject("Starter").AddComponent<Starter>();
        starter.rssEntry = rssEntry;
        starter.newsPanel = newsPanel;
        starter.carouselPanel = carouselPanel;
    }

    /// <summary>
    /// Makes a named child object under parent and returns the new component on it. During
    /// LoadScene, AddComponent only queues the component, so its Awake waits for Build to finish.
    /// </summary>
    static T Child<T>(GameObject parent, string name) where T : Component, new()
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child.AddComponent<T>();
    }

    /// <summary>
    /// Main stops on either outcome: patching succeeded and enabled the button, or the error dialog
    /// is showing. The dialog's own Awake hides it at the end of LoadScene, so it does not count as
    /// showing before the first frame.
    /// </summary>
    public bool settled
    {
        get { return startButton.isEnabled || errorDialog.gameObject.activeSelf; }
    }

    /// <summary>
    /// Returns only the direct children, in the order they were parented. For example, a panel with
    /// three children gives GetChild(0), GetChild(1) and GetChild(2), and a panel with none gives
    /// an empty array.
    /// </summary>
    public Transform[] Entries(GameObject panel)
    {
        return Enumerable.Range(0, panel.transform.childCount).Select(panel.transform.GetChild).ToArray();
    }

    public string Show()
    {
        var text = new StringBuilder();
        // The slider value becomes a whole percentage: for example, 0.456 times 100 is 45.6, which
        // f0 rounds to "46%".
        text.AppendLine("Progress: " + patcher.labelProgressText.text + " | bar " + (patcher.progressBar.sliderValue * 100).ToString("f0") + "% | " + patcher.progressMB.text);
        text.AppendLine("Version: " + patcher.versionNumber.text);
        text.AppendLine("Start button: " + (startButton.isEnabled ? "enabled" : "disabled"));
        if (errorDialog.gameObject.activeSelf)
            text.AppendLine("Dialog: " + errorDialog.title.text + " | " + errorDialog.message.text + (errorDialog.retryButton.activeSelf ? " | [Retry]" : ""));
        text.AppendLine("News:");
        foreach (var entry in Entries(newsPanel))
        {
            // GetComponentInChildren checks the entry itself first and then its descendants, depth
            // first, so the RSSButton may sit on the entry or below it.
            var button = entry.GetComponentInChildren<RSSButton>();
            text.AppendLine("  " + button.title.text + " | " + button.body.text + " | " + entry.GetComponentInChildren<OpenOnClick>().url);
        }
        text.AppendLine("Carousel:");
        foreach (var entry in Entries(carouselPanel))
            text.AppendLine("  " + entry.GetComponentInChildren<OpenOnClick>().url + " | alpha " + entry.GetComponentInChildren<UIWidget>().alpha.ToString("f2"));
        return text.ToString();
    }
}

public static class Program
{
    // Runs in the game's install folder: frames run until the Start button is enabled or the error dialog shows.
    public static int Main()
    {
        var screen = new LauncherScreen();
        // If 600 seconds pass without the screen settling, Run returns false and the screen is
        // printed anyway; the exit code still reports the outcome.
        PlayerLoop.Run(() => screen.settled, 600);
        Console.WriteLine();
        Console.Write(screen.Show());
        // The exit code is 0 only when the Start button ended up enabled. An error dialog or a
        // timeout gives 1.
        return screen.startButton.isEnabled ? 0 : 1;
    }
}
