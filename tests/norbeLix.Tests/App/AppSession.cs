using Mopups.Services;
using norbeLix.BL.Utils;
using norbeLix.HeadlessHost;
using norbeLix.UI;

namespace norbeLix.Tests.App;

/// <summary>
/// The app as MauiProgram builds it, started by the headless host with a fresh registry; by default
/// R and the base study folder are already saved, so the start asks nothing.
/// </summary>
public sealed class AppSession : IDisposable
{
    public StringWriter Output { get; } = new();
    public HostConsole Console { get; }
    public HeadlessPlatform Platform { get; }
    public HostDriver Driver { get; }
    public string BaseFolder { get; } = TestEnv.TempDir();

    public AppSession(bool configured = true, string? updateUrl = null)
    {
        TestEnv.FreshRegistry();
        if (configured)
        {
            TestEnv.UseStubR();
            RegistryUtil.SetBaseStudyFolder(BaseFolder);
        }
        RegistryUtil.SetProductVersion("1.0.0");
        // No update server unless the test starts one.
        Environment.SetEnvironmentVariable("NORBELIX_UPDATE_URL", updateUrl ?? "http://127.0.0.1:9/latest.json");
        Console = new HostConsole(Output);
        Platform = new HeadlessPlatform(Console, TestEnv.Ui);
        Platform.Start(MauiProgram.CreateMauiApp);
        Driver = new HostDriver(Platform);
        Driver.Settle();
    }

    public MainPage Page => (MainPage)Platform.CurrentPage;

    public string Do(string command)
    {
        var result = Driver.Execute(command);
        Assert.True(result.Length == 0 || command == "show", $"{command}: {result}");
        return result;
    }

    public string Show() => Driver.Execute("show");

    public T Ui<T>(Func<T> read) => TestEnv.Ui.Invoke(() => Task.FromResult(read()));

    public T Find<T>(string name) where T : Element => Ui(() => (T)Driver.Find(name)!);

    /// <summary>
    /// Waits for the app's next question and answers it; returns the question.
    /// </summary>
    public string Answer(string answer)
    {
        var until = DateTime.UtcNow.AddSeconds(60);
        while (Console.PendingQuestion == null && DateTime.UtcNow < until)
            Thread.Sleep(50);
        var question = Console.PendingQuestion ?? throw new TimeoutException("The app asked nothing.");
        Console.Answer(answer);
        Driver.Settle();
        return question;
    }

    public void WaitFor(string text, int seconds = 60) => Assert.Equal("", Driver.Execute($"wait {text} {seconds}"));

    /// <summary>
    /// Waits until no popup of type T is shown.
    /// </summary>
    public void WaitClosed<T>()
    {
        var until = DateTime.UtcNow.AddSeconds(60);
        while (Ui(() => MopupService.Instance.PopupStack.OfType<T>().Any()))
        {
            Assert.True(DateTime.UtcNow < until, $"{typeof(T).Name} is still shown.");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        while (Console.Answer(""))
        {
        }
        TestEnv.Ui.Invoke(async () =>
        {
            foreach (var popup in MopupService.Instance.PopupStack.ToList())
                await MopupService.Instance.RemovePageAsync(popup);
        });
        Environment.SetEnvironmentVariable("NORBELIX_UPDATE_URL", null);
    }
}
