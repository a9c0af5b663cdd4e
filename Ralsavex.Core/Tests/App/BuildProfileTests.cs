/*
 * The build profile's rules: a custom server build talks to its baked server whatever settings.json
 * says (through the endpoint every server call reads), a test instance gets names of its own so it
 * never shares a data folder, credentials or update package with the working build, and the tray
 * shows a warning line for a bad baked address and the address itself on a test instance.
 */
using Ralsavex.Core.App;
using Ralsavex.Core.Server;
using Ralsavex.Core.Tests.Fakes;

namespace Ralsavex.Core.Tests.App;

public class BuildProfileTests
{
    private static readonly BuildProfile Contour = BuildProfile.Contour("https://meet.org.example");

    [Theory]
    [InlineData(false, "https://mine.example", "https://mine.example/")]
    [InlineData(true, "https://mine.example", "https://meet.org.example/")]
    [InlineData(true, "", "https://meet.org.example/")]
    public void A_custom_server_build_keeps_its_baked_server_whatever_the_settings_say(bool contour, string stored, string server)
    {
        var settings = UnwrittenSettings.Create();
        settings.QueueUpdate(s => s with { ServerUrl = stored });

        var endpoint = new SettingsServerEndpointProvider(settings, contour ? Contour : BuildProfile.Production);

        Assert.Equal(server, endpoint.BaseUri.AbsoluteUri);
    }

    [Fact]
    public void A_test_instance_shares_no_identity_with_the_working_build()
    {
        static string[] Identity(BuildProfile p) => [p.InstanceId, p.VelopackPackId, p.AppDataFolderName, p.CredentialTargetPrefix];
        var test = BuildProfile.Contour("https://meet.org.example", "qa");

        Assert.Empty(Identity(test).Intersect(Identity(Contour)));
        Assert.Empty(Identity(Contour).Intersect(Identity(BuildProfile.Production)));
    }

    [Theory]
    [InlineData("http://meet.org.example", null, ServerUrlPolicy.MenuWarning)]
    [InlineData("http://meet.org.example", "qa", ServerUrlPolicy.MenuWarning)]
    [InlineData("https://meet.org.example", "qa", "https://meet.org.example")]
    [InlineData("https://meet.org.example", null, null)]
    public void The_tray_warns_of_a_bad_baked_address_and_names_a_test_instances_server(string url, string? instance, string? line)
    {
        Assert.Equal(line, BuildProfile.Contour(url, instance).ServerUrlMenuWarning);
    }
}
