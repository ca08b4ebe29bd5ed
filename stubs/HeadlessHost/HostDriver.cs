// Part of the headless host: shows the topmost page or popup in text and acts on its controls as a
// person would (click, type, tap, drop), finding a control by x:Name, text, ClassId, AutomationId or
// type name, with "#N" for the Nth of several.
using System.Reflection;
using System.Text;
using Microsoft.Maui.Controls.Internals;

namespace norbeLix.HeadlessHost;

/// <summary>
/// Turns console commands into actions on the topmost page or popup. Most commands run on the UI
/// thread through Invoke, while wait and web block on the calling thread. Controls are found by
/// walking logical children, and anything under an invisible element is skipped.
/// </summary>
public sealed class HostDriver(HeadlessPlatform platform)
{
    public static readonly string Help =
        "commands: show | click NAME | type NAME TEXT | tap NAME | select NAME ITEM | drop PATH... | wait TEXT [SECONDS] | " +
        "web click|dblclick SELECTOR | web type TEXT | web press KEY | web shot PATH | quit";

    /// <summary>
    /// Runs one command on the UI thread and returns what it prints.
    /// </summary>
    public string Execute(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return "";
        var rest = parts.Length > 1 ? parts[1] : "";
        var result = parts[0] switch
        {
            "show" => platform.Ui.Invoke(() => Task.FromResult(Show())),
            "click" => platform.Ui.Invoke(() => Task.FromResult(Click(rest))),
            "type" => platform.Ui.Invoke(() => Task.FromResult(Type(rest))),
            "tap" => platform.Ui.Invoke(() => Task.FromResult(Tap(rest))),
            "select" => platform.Ui.Invoke(() => Task.FromResult(Select(rest))),
            "drop" => platform.Ui.Invoke(() => Drop(rest)),
            "wait" => Wait(rest),
            "web" => Web(rest),
            _ => $"unknown command '{parts[0]}'. {Help}"
        };
        Settle();
        return result;
    }

    /// <summary>
    /// Lets the work a command started run until the UI thread is idle.
    /// </summary>
    public void Settle()
    {
        for (var i = 0; i < 3; i++)
        {
            Thread.Sleep(100);
            platform.Ui.Invoke(() => { });
        }
    }

    public string Show()
    {
        var page = platform.TopPage;
        var text = new StringBuilder();
        var background = page.BackgroundColor is { } color ? $" background {color.ToRgbaHex()}" : "";
        text.AppendLine(page == platform.CurrentPage
            ? $"== window: {((ITitledElement)platform.Window).Title} =={background}"
            : $"== popup: {page.GetType().Name} =={background}");
        foreach (var element in Descendants(page).Where(IsShown))
        {
            var name = string.IsNullOrEmpty(element.StyleId) || element.StyleId == element.GetType().Name ? "" : element.StyleId + " ";
            var line = element switch
            {
                Button b => $"button {name}\"{b.Text}\"{(b.IsEnabled ? "" : " (disabled)")}",
                Entry e => $"entry {name}\"{e.Text}\"{(string.IsNullOrEmpty(e.Placeholder) ? "" : $" ({e.Placeholder})")}",
                Editor e => $"editor {name}\n    {e.Text?.Replace("\n", "\n    ")}",
                Label l when !string.IsNullOrEmpty(l.Text) => $"label {name}\"{l.Text}\"",
                CheckBox c => $"checkbox {name}[{(c.IsChecked ? "x" : " ")}]",
                RadioButton r => $"radio {name}({(r.IsChecked ? "o" : " ")}) {r.Content}",
                Picker p => $"picker {name}\"{p.SelectedItem}\" of {string.Join("|", p.Items)}{(p.IsEnabled ? "" : " (disabled)")}",
                ProgressBar p => $"progress {name}{p.Progress:P0}",
                Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView web => $"webview {name}\n    {WebText(web).Replace("\n", "\n    ")}",
                _ => null
            };
            if (line != null)
                text.AppendLine(line);
        }
        if (platform.Console.PendingQuestion is { } question)
            text.AppendLine($"question: {question}");
        return text.ToString();
    }

    /// <summary>
    /// What the web view's page shows, as text.
    /// </summary>
    private static string WebText(Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView web)
    {
        if (!web.Started.IsCompletedSuccessfully)
            return web.Started.IsFaulted ? $"(failed: {web.Started.Exception!.InnerException!.Message})" : "(starting)";
        try
        {
            return WebPageText(web.Started.Result);
        }
        catch (Exception)
        {
            return "(loading)";
        }
    }

    private static string WebPageText(Microsoft.Playwright.IPage page)
    {
        return Task.Run(() => page.EvaluateAsync<string>("""
            () => {
                const table = document.querySelector(".tabulator");
                if (!table) return document.querySelector("#app").innerText;
                const cells = parent => [...parent.querySelectorAll(".tabulator-cell")].map(c => c.innerText).join(" | ");
                const header = [...table.querySelectorAll(".tabulator-col-title")].map(c => c.innerText).join(" | ");
                const rows = [...table.querySelectorAll(".tabulator-row")].map(cells);
                const status = [...document.querySelectorAll(".status-message")].map(s => "status: " + s.innerText);
                return [header, ...rows, ...status].join("\n");
            }
            """)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// web click|dblclick SELECTOR, web type TEXT (into the focused element), web press KEY, web shot PATH:
    /// acts in the shown popup's web view page.
    /// </summary>
    private string Web(string args)
    {
        var web = platform.Ui.Invoke(() => Task.FromResult(Descendants(platform.TopPage)
            .OfType<Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView>().FirstOrDefault()));
        if (web == null)
            return "no web view shown";
        var parts = args.Split(' ', 2);
        var rest = parts.Length > 1 ? parts[1] : "";
        try
        {
            var page = web.Started.WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
            Task action = parts[0] switch
            {
                "click" => page.Locator(rest).First.ClickAsync(new() { Timeout = 10000 }),
                "dblclick" => page.Locator(rest).First.DblClickAsync(new() { Timeout = 10000 }),
                "type" => page.Keyboard.TypeAsync(rest),
                "press" => page.Keyboard.PressAsync(rest),
                "shot" => page.ScreenshotAsync(new() { Path = rest }),
                _ => Task.FromException(new ArgumentException($"unknown web command '{parts[0]}'"))
            };
            action.GetAwaiter().GetResult();
            return "";
        }
        catch (Exception ex)
        {
            return $"web {parts[0]} failed: {ex.Message.Split('\n')[0]}";
        }
    }

    private string Click(string target)
    {
        if (Find(target) is not Button button)
            return $"no button '{target}'";
        if (!button.IsEnabled)
            return $"button '{target}' is disabled";
        // Sends the click directly, so no Pressed or Released event comes before it as with a real
        // pointer.
        button.SendClicked();
        return "";
    }

    private string Type(string args)
    {
        var parts = args.Split(' ', 2);
        var text = parts.Length > 1 ? parts[1] : "";
        switch (Find(parts[0]))
        {
            case InputView input:
                // Sets the whole text at once rather than key by key, and accepts any InputView,
                // editors included.
                input.Text = text;
                return "";
            default:
                return $"no entry '{parts[0]}'";
        }
    }

    private string Tap(string target)
    {
        var element = Find(target);
        switch (element)
        {
            case null:
                return $"nothing named '{target}'";
            case CheckBox checkBox:
                // A tap flips a checkbox and always checks a radio button. Anything else goes to
                // the first TapGestureRecognizer on the element or its nearest ancestor, whatever
                // its tap count or buttons.
                checkBox.IsChecked = !checkBox.IsChecked;
                return "";
            case RadioButton radio:
                radio.IsChecked = true;
                return "";
        }
        for (Element? e = element; e != null; e = e.Parent)
        {
            if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
            {
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
                    .Invoke(tap, [view, null]);
                return "";
            }
        }
        return $"'{target}' cannot be tapped";
    }

    private string Select(string args)
    {
        var parts = args.Split(' ', 2);
        if (Find(parts[0]) is not Picker picker)
            return $"no picker '{parts[0]}'";
        var index = picker.Items.IndexOf(parts.Length > 1 ? parts[1] : "");
        if (index < 0)
            return $"no item '{(parts.Length > 1 ? parts[1] : "")}' in '{parts[0]}'";
        picker.SelectedIndex = index;
        return "";
    }

    /// <summary>
    /// Drops files and folders on the page's drop target, as WinUI hands them over.
    /// </summary>
    private async Task<string> Drop(string paths)
    {
        var recognizer = Descendants(platform.CurrentPage).OfType<View>()
            .SelectMany(v => v.GestureRecognizers.OfType<DropGestureRecognizer>()).FirstOrDefault();
        if (recognizer == null)
            return "nothing to drop on";
        var items = paths.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => Directory.Exists(p) ? (Windows.Storage.IStorageItem)new Windows.Storage.StorageFolder(Path.GetFullPath(p)) : new Windows.Storage.StorageFile(Path.GetFullPath(p)))
            .ToList();
        var args = new DropEventArgs(new DataPackage().View);
        // PlatformArgs has no public setter, so its backing field is set by reflection to WinUI
        // drag args that wrap the items. Existing folders become StorageFolder and every other
        // path becomes StorageFile, whether or not it exists.
        typeof(DropEventArgs).GetField("<PlatformArgs>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(args, ((PlatformDropEventArgs)Activator.CreateInstance(typeof(PlatformDropEventArgs), nonPublic: true)!).WithDragEventArgs(
                new Microsoft.UI.Xaml.DragEventArgs(new Windows.ApplicationModel.DataTransfer.DataPackageView(items))));
        await (Task)typeof(DropGestureRecognizer).GetMethod("SendDrop", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(recognizer, [args])!;
        return "";
    }

    private string Wait(string args)
    {
        var seconds = 60;
        var text = args;
        var lastSpace = args.LastIndexOf(' ');
        if (lastSpace > 0 && int.TryParse(args[(lastSpace + 1)..], out var given))
        {
            seconds = given;
            text = args[..lastSpace];
        }
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (platform.Ui.Invoke(() => Task.FromResult(Show())).Contains(text, StringComparison.OrdinalIgnoreCase))
                return "";
            Thread.Sleep(200);
        }
        return $"timed out waiting for '{text}'";
    }

    public Element? Find(string target)
    {
        var nth = 1;
        var hash = target.LastIndexOf('#');
        if (hash > 0 && int.TryParse(target[(hash + 1)..], out var n))
        {
            nth = n;
            target = target[..hash];
        }
        return Descendants(platform.TopPage).Where(IsShown).Where(e =>
                e.StyleId == target || e.ClassId == target || e.AutomationId == target || e.GetType().Name == target ||
                (e is Button b && b.Text == target) || (e is Label l && l.Text == target) ||
                (e is Entry en && en.Placeholder == target) || (e is RadioButton r && Equals(r.Content, target)))
            .Skip(nth - 1).FirstOrDefault();
    }

    private static IEnumerable<Element> Descendants(Element root)
    {
        yield return root;
        foreach (var child in ((IElementController)root).LogicalChildren)
            foreach (var descendant in Descendants(child))
                yield return descendant;
    }

    private static bool IsShown(Element element)
    {
        for (Element? e = element; e != null; e = e.Parent)
            if (e is VisualElement { IsVisible: false })
                return false;
        return true;
    }
}
