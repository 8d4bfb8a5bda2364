[assembly: CollectionBehavior(DisableTestParallelization = true)] // The stand-in tools are found by process name.

namespace GachaOps.Core.Tests;

static class TestFolder
{
    public static string Create()
    {
        var path = Path.Combine(Path.GetTempPath(), "gachaops-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
