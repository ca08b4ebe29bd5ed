// The headless host's start: runs the app without a screen and drives it from the console. Each
// input line answers the open question, if any, or is a command (see HostDriver.Help).
using norbeLix.HeadlessHost;

var console = new HostConsole(Console.Out);
var platform = new HeadlessPlatform(console);
platform.Start(norbeLix.UI.MauiProgram.CreateMauiApp);
var driver = new HostDriver(platform);
driver.Settle();
console.Say(HostDriver.Help);
console.Say(driver.Execute("show"));

// Standard input is read through a reader of its own: Playwright, which the editors' web view
// starts, takes lines from Console.In.
using var input = new StreamReader(Console.OpenStandardInput());
while (!platform.QuitRequested && input.ReadLine() is { } line)
{
    Console.WriteLine($"> {line}");
    if (console.Answer(line))
    {
        driver.Settle();
        continue;
    }
    if (line.Trim() == "quit")
        break;
    var output = driver.Execute(line);
    if (output.Length > 0)
        console.Say(output.TrimEnd());
}
