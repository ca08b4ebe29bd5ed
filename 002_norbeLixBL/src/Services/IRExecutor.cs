/*
 * Runs a script with arguments, streaming output and errors to callbacks, alongside separate
 * environment setup and cleanup calls.
 */
namespace norbeLix.BL.Services;

public interface IRExecutor
{
    Task InitEnvironment();
    Task RunCommand(string scriptPath, string[] arguments, Action<string> onOutput, Action<string> onError);

    Task CleanupEnvironment();
}
