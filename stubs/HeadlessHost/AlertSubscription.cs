// Part of the headless host: receives the app's alerts, action sheets and prompts, which MAUI hands
// to its internal IAlertManagerSubscription, and asks them on the console.
using System.Reflection;

namespace norbeLix.HeadlessHost;

/// <summary>
/// Answers MAUI's alert, action sheet and prompt requests with console questions instead of
/// dialogs; an empty answer gives Cancel for an action sheet and null for a prompt.
/// </summary>
public class AlertSubscription : DispatchProxy
{
    private HostConsole _console = null!;

    public static object Create(HostConsole console)
    {
        var type = typeof(Microsoft.Maui.Controls.Application).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription")!;
        var proxy = DispatchProxy.Create(type, typeof(AlertSubscription));
        ((AlertSubscription)proxy)._console = console;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        dynamic arguments = args![1]!;
        switch (targetMethod!.Name)
        {
            case "OnAlertRequested":
                Ask($"[alert] {arguments.Title}: {arguments.Message} [{string.Join("/", new[] { (string)arguments.Accept, (string)arguments.Cancel }.Where(b => b != null))}]",
                    answer => arguments.SetResult(arguments.Cancel == null || string.Equals(answer, (string)arguments.Accept, StringComparison.OrdinalIgnoreCase)));
                break;
            case "OnActionSheetRequested":
                var buttons = ((IEnumerable<string>)arguments.Buttons).Where(b => b != null).ToList();
                Ask($"[action sheet] {arguments.Title}: {string.Join(" | ", buttons)} [{arguments.Cancel}]",
                    answer => arguments.SetResult(answer.Length == 0 ? (string)arguments.Cancel : answer));
                break;
            case "OnPromptRequested":
                Ask($"[prompt] {arguments.Title}: {arguments.Message} [{arguments.Accept}/{arguments.Cancel}]",
                    answer => arguments.SetResult(answer.Length == 0 ? null : answer));
                break;
        }
        return null;
    }

    private async void Ask(string question, Action<string> answered) => answered(await _console.Ask(question));
}
