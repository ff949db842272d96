/*
 * Runs against the portal stub that TestSetup starts: the talkgroup list must match
 * talkgroups.json number for number and in order, and a path the stub doesn't map must give null
 * instead of throwing.
 */
using System.Text.Json;
using Xunit;

namespace TelreVio.Tests;

public class PortalTests
{
    [Fact]
    public async Task TalkgroupsComeFromPortalAndUnknownPathGivesNull()
    {
        var groups = await App.Portal.GetJsonAsync("/app/v1/talkgroups");

        using var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "talkgroups.json")));
        Assert.Equal(file.RootElement.EnumerateArray().Select(g => g.GetProperty("number").GetInt32()),
                     groups!.Value.EnumerateArray().Select(g => g.GetProperty("number").GetInt32()));
        Assert.Null(await App.Portal.GetJsonAsync("/app/v1/nothing"));
    }
}
