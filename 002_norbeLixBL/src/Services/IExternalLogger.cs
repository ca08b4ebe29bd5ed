/*
 * Asynchronous logging contract; LogAsync takes an explicit level, while Information and Error
 * imply theirs.
 */
namespace norbeLix.BL.Services;

public interface IExternalLogger
{
    Task LogAsync(string message, string level, string source);
    Task Information(string message, string source);
    Task Error(string message, string source);
}
