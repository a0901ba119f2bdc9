// Stands in for the SDM host's log contract (SDM.Core.Abstractions), which can't be had here.
namespace SDM.Core.Abstractions;

public interface ILogService
{
    void Info(string message);

    void Warn(string message);
}
