using System.Diagnostics;
using norbeLix.BL.Utils;

namespace norbeLix.BL.Services.Impl;

/// <summary>
/// Implementation of the IRExecutor interface for executing R scripts.
/// </summary>
public class RScriptExecutor : IRExecutor
{
    /// <summary>
    /// Empty until InitEnvironment succeeds; RunCommand refuses to start while it is empty.
    /// </summary>
    private string _rInstallationFolder = "";

    /// <summary>
    /// Initializes the R environment.
    /// </summary>
    /// <returns>A task representing the completion of the initialization process.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the R installation path is not valid.</exception>
    /// <exception cref="FileNotFoundException">Thrown when the R installation folder is not valid.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the R script fails to execute.</exception>
    public Task InitEnvironment()
    {
        _rInstallationFolder = RegistryUtil.GetRInstallationFolder();
        // The null check matters because the registry lookup's result is assigned straight into
        // this field.
        if (_rInstallationFolder == null || !RUtil.CheckRLocation(_rInstallationFolder))
        {
            throw new InvalidOperationException("RScript path is not valid or R is not installed.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the specified R script with the given arguments asynchronously.
    /// </summary>
    /// <param name="scriptPath">The path to the R script to be executed.</param>
    /// <param name="arguments">The arguments to pass to the R script.</param>
    /// <param name="onOutput">An optional action to handle standard output data.</param>
    /// <param name="onError">An optional action to handle standard error data.</param>
    /// <exception cref="InvalidOperationException">Thrown when the R script execution fails or RScript path is not set.</exception>
    /// <exception cref="FileNotFoundException">Thrown when the specified R script file does not exist.</exception>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task RunCommand(string scriptPath, string[] arguments, Action<string>? onOutput = null, Action<string>? onError = null)
    {
        if (string.IsNullOrEmpty(_rInstallationFolder))
        {
            throw new InvalidOperationException("RScript path is not set.");
        }

        if (!File.Exists(scriptPath))
        {
            throw new FileNotFoundException("The specified R script file does not exist.", scriptPath);
        }

        if (!string.IsNullOrEmpty(RegistryUtil.GetProductVersion()))
        {
            onOutput?.Invoke("Script executor: Application version " + RegistryUtil.GetProductVersion() + ".");
        }

        // The quoted string is built only for the log line; the process receives arguments through
        // ArgumentList, which does its own quoting.
        var argumentsString = string.Join(" ", arguments.Select(arg => $"\"{arg}\""));
        onOutput?.Invoke($"Executing R script: {scriptPath} with arguments: {argumentsString}");
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(_rInstallationFolder, "bin", "Rscript.exe"),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add(scriptPath);
        foreach (var arg in arguments)
        {
            startInfo.ArgumentList.Add(arg);
        }
        using var process = new Process { StartInfo = startInfo };
        // Empty lines, including the null sent when a stream closes, are dropped before reaching
        // callbacks.
        process.OutputDataReceived += (_, args) =>
        {
            if (!string.IsNullOrEmpty(args.Data))
            {
                onOutput?.Invoke(args.Data);
            }
        };
        process.ErrorDataReceived += (_, args) =>
        {
            if (!string.IsNullOrEmpty(args.Data))
            {
                onError?.Invoke(args.Data);
            }
        };
        // Handlers must be attached before Start and reads begun right after, or output could fill
        // the pipe buffer and stall the child.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Callbacks may run on pool threads while waiting, so onOutput and onError must tolerate
        // concurrent calls.
        await process.WaitForExitAsync();

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"RScript execution failed with exit code {process.ExitCode}.");
        }
    }

    public Task CleanupEnvironment()
    {
        return Task.CompletedTask; // No cleanup needed for RScriptExecutor
    }

    ~RScriptExecutor()
    {
        // Blocks the finalizer thread on the task; this is immediate only because
        // CleanupEnvironment returns a completed task.
        CleanupEnvironment().Wait();
    }
}
