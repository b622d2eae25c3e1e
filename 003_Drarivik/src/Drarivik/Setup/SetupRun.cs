using Drarivik.Update;
namespace Drarivik.Setup;

// PLACEHOLDER: RunCore is being written.
public sealed partial class SetupSession
{
    private Task<SetupResult> RunCore(string selected, IProgress<SetupProgress>? progress, CancellationToken ct) => throw new NotImplementedException();
}
