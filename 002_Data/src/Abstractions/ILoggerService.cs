/*
 * Text logging by level, where Error also accepts an exception.
 */
namespace Data.Abstractions;

public interface ILoggerService
{
    void Info(string message);
    void Warn(string message);
    void Error(string message);
    void Error(Exception exception);
    void Error(string message, Exception exception);
}
