using Seldazo.Core.Licensing;
using Seldazo.Stubs;
using Xunit;

namespace Seldazo.Core.Tests;

/// <summary>The licence server as LicenseClient reads it: the stand-in refuses every action, and nothing listening is offline.</summary>
public class LicenseTests : IDisposable
{
    private readonly StubServer _server = new();

    public LicenseTests() => _server.Start(0);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task Each_action_is_refused_without_a_token_the_way_LicenseManager_reads_it()
    {
        var client = new LicenseClient(_server.Url + "/api.php");

        // Anything but "trial_expired" leaves the program on its local 14-day trial.
        var trial = await client.TrialAsync("AAAA-BBBB-CCCC-DDDD-EEEE", "PC1", "1.0.0", DateTime.UtcNow.AddDays(-3), "PARTNER");
        Assert.False(trial.Ok);
        Assert.Null(trial.Token);
        Assert.False(trial.IsOffline);
        Assert.Equal("not_issued", trial.Error);

        // An unknown key: activation shows the message, a validation suspends the licence.
        var activate = await client.ActivateAsync("SLDZ-0000-0000", "AAAA-BBBB-CCCC-DDDD-EEEE", "PC1", "1.0.0");
        Assert.False(activate.Ok);
        Assert.Null(activate.Token);
        Assert.Equal("invalid_key", activate.Error);
        Assert.False(string.IsNullOrEmpty(activate.Message));
        var validate = await client.ValidateAsync("SLDZ-0000-0000", "AAAA-BBBB-CCCC-DDDD-EEEE", "1.0.0");
        Assert.Equal(("invalid_key", null), (validate.Error, validate.Token));
    }

    [Fact]
    public async Task Nothing_listening_is_offline_never_a_violation()
    {
        var url = _server.Url + "/api.php";
        _server.Stop();
        var r = await new LicenseClient(url).ValidateAsync("SLDZ-0000-0000", "AAAA-BBBB-CCCC-DDDD-EEEE", "1.0.0");
        Assert.False(r.Ok);
        Assert.True(r.IsOffline);
        Assert.False(string.IsNullOrEmpty(r.Message));
    }
}
