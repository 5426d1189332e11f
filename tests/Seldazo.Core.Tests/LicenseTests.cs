using Seldazo.Core.Licensing;
using Seldazo.Stubs;
using Xunit;

namespace Seldazo.Core.Tests;

/// <summary>The licence server's answers as LicenseClient reads them: a refusal, and nothing listening.</summary>
public class LicenseTests : IDisposable
{
    private readonly StubServer _server = new();

    public LicenseTests() => _server.Start(0);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task A_refusal_gives_no_token_and_is_not_read_as_offline()
    {
        // Anything but "trial_expired" leaves the program on its local 14-day trial.
        var trial = await new LicenseClient(_server.Url + "/api.php")
            .TrialAsync("AAAA-BBBB-CCCC-DDDD-EEEE", "PC1", "1.0.0", DateTime.UtcNow.AddDays(-3), "PARTNER");
        Assert.False(trial.Ok);
        Assert.Null(trial.Token);
        Assert.False(trial.IsOffline);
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
