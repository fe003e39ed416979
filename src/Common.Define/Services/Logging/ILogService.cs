/*
 * Hands out a logger for a given type.
 */
namespace Common.Define.Services.Logging;

public interface ILogService
{
    ILogger ForContext(Type context);
}
