/*
 * Drives LicenseClient against a URL on a free loopback port in three cases: with
 * StandInLicenseServer answering, with nothing listening, and with only a licence file written
 * ahead of time. Each case checks the activation result and what the client then reports and keeps
 * on disk.
 */
using System.Net;
using System.Net.Sockets;
using LicenseServer;
using TheBoardOfEarrape.Services;

namespace TheBoardOfEarrape.Tests;

public class LicenseClientTests
{
    /// <summary>
    /// Asks the OS for an unused port by binding to port 0, then releases it so the server, or a
    /// refused connection, can use that port next.
    /// </summary>
    private static string FreeLoopbackUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    [Fact]
    public async Task The_stand_in_server_refuses_an_activation_and_nothing_is_kept()
    {
        var url = FreeLoopbackUrl();
        // The using disposes the server when the test ends, which frees the port.
        using var server = StandInLicenseServer.Start(url);
        var licenseFile = Path.Combine(TestAudio.NewFolder(), "license.json");
        var client = new LicenseClient(url, licenseFile);

        var result = await client.ActivateAsync("AAAAA-BBBBB-CCCCC-DDDDD-EEEEE");

        Assert.False(result.Ok);
        Assert.Contains("grants no licence", result.Message);
        Assert.False(client.IsValid());
        Assert.False(client.HasLicense);
        Assert.False(File.Exists(licenseFile));
    }

    [Fact]
    public async Task With_no_server_listening_the_answer_says_it_could_not_be_reached()
    {
        var client = new LicenseClient(FreeLoopbackUrl(), Path.Combine(TestAudio.NewFolder(), "license.json"));

        var result = await client.ActivateAsync("AAAAA-BBBBB-CCCCC-DDDDD-EEEEE");

        Assert.False(result.Ok);
        // The expected text is looked up through T rather than written out, so the check holds
        // whatever the English table says.
        Assert.Equal(LocalizationService.T("Settings.License.Unreachable"), result.Message);
    }

    [Fact]
    public void A_kept_licence_granted_to_another_machine_is_not_valid()
    {
        var licenseFile = Path.Combine(TestAudio.NewFolder(), "license.json");
        File.WriteAllText(licenseFile,
            """{"Key":"AAAAA-BBBBB-CCCCC-DDDDD-EEEEE","MachineFp":"0000000000000000","ActivatedAt":"2026-01-01T00:00:00Z","Grant":"granted"}""");

        var client = new LicenseClient(FreeLoopbackUrl(), licenseFile);

        Assert.True(client.HasLicense);
        Assert.False(client.IsValid());
    }
}
