/*
 * Checks how a --profile argument becomes the profile name and the label, folder, registry key,
 * run name and relaunch arguments derived from it. Both tests change shared static state through
 * Instance.Init, so TestSetup turns off parallel runs.
 */
using TelreVio.Services;
using Xunit;

namespace TelreVio.Tests;

public class InstanceTests
{
    [Fact]
    public void ProfileGetsItsOwnNamesAndFolder()
    {
        // Spaces and the exclamation mark are dropped, leaving only the letters.
        Instance.Init(["--profile", " my profile! "]);

        Assert.Equal("myprofile", Instance.Profile);
        Assert.Equal("профиль myprofile", Instance.Label);
        var dir = Instance.DataDir();
        Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "TelreVio", "profiles", "myprofile"), dir);
        Assert.True(Directory.Exists(dir));
        Assert.Equal(@"Software\DordeVan\TelreVio\Profiles\myprofile", Instance.RegistryKey);
        Assert.Equal("TelreVio-myprofile", Instance.RunName);
        Assert.Equal("--profile \"myprofile\"", Instance.RelaunchArgs);
    }

    [Fact]
    public void ProfileNameIsCutAndEmptyMeansMainInstance()
    {
        // A 40-character name is cut to 32, and a trailing --profile with no value leaves the
        // first value in place.
        Instance.Init(["--profile", new string('a', 40), "--profile"]);
        Assert.Equal(new string('a', 32), Instance.Profile);

        // A name with nothing left after filtering falls back to the main instance's names.
        Instance.Init(["--profile", "!!!"]);
        Assert.Equal("", Instance.Profile);
        Assert.Equal("", Instance.Label);
        Assert.Equal(@"Software\DordeVan\TelreVio", Instance.RegistryKey);
        Assert.Equal("TelreVio", Instance.RunName);
        Assert.Equal("", Instance.RelaunchArgs);
    }
}
