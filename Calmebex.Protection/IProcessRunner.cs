/*
 * Runs an executable with arguments and a timeout; BlockingVerifier's browser probes use it.
 */
namespace Calmebex.Protection;

public interface IProcessRunner
{
    Task<ProcessRun> RunAsync(string executable, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellation);
}
