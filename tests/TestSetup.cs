using System.Runtime.CompilerServices;
using Xunit;

// Тесты делят статическое состояние (Instance, TELREVIO_API): по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelreVio.Tests;

/// <summary>До первого теста: папка данных во временной папке и заглушка портала на 127.0.0.1.</summary>
static class TestSetup
{
    public static string Api = "";

    [ModuleInitializer]
    public static void Init()
    {
        var data = Directory.CreateTempSubdirectory("telrevio-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var portal = PortalStub.Build(["--urls", "http://127.0.0.1:0"]);
        portal.StartAsync().GetAwaiter().GetResult();
        Api = portal.Urls.First();
        Environment.SetEnvironmentVariable("TELREVIO_API", Api);
    }
}
