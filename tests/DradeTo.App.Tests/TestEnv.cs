using System.Runtime.CompilerServices;

// Session and the language are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradeTo.App.Tests;

static class TestEnv
{
    // The app's plain files (%AppData%/dradeTo) go to a fresh folder, not the user's.
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("dradeto-tests").FullName);
}
