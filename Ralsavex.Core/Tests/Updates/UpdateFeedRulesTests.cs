/*
 * A rollback the server names in its version feed, read as the client reads the feed: offered only
 * with a signature that has the form of an Ed25519 signature (64 bytes in Base64); anything else
 * leaves the user to install by hand.
 */
using System.Text.Json;
using Ralsavex.Core.Server;
using Ralsavex.Core.Updates;

namespace Ralsavex.Core.Tests.Updates;

public class UpdateFeedRulesTests
{
    [Theory]
    [InlineData(64, OwnUpdateStatus.RollbackAvailable)]
    [InlineData(32, OwnUpdateStatus.ManualOnly)]
    [InlineData(0, OwnUpdateStatus.ManualOnly)]
    public void A_withdrawn_version_is_rolled_back_only_with_a_well_formed_signature(int signatureBytes, OwnUpdateStatus status)
    {
        var signature = signatureBytes == 0 ? "не подпись" : Convert.ToBase64String(new byte[signatureBytes]);
        var feed = JsonSerializer.Deserialize<VersionFeedResponse>($$"""
            {
              "platform": "windows", "latest": "1.4.2", "min": "", "url": "", "notes": "", "source": "db",
              "blocked": ["1.4.2"],
              "rollback": {
                "version": "1.4.1",
                "url": "https://server.example/{{OwnServerUpdatePolicy.InstallerFileName("1.4.1")}}",
                "sha256": "{{new string('a', 64)}}",
                "signature": "{{signature}}"
              }
            }
            """, ServerClientJson.Options)!;

        var decision = OwnServerUpdatePolicy.EvaluateRollback(feed, "1.4.2");

        Assert.Equal(status, decision.Status);
        Assert.Equal("1.4.1", decision.Version);
        if (status == OwnUpdateStatus.RollbackAvailable)
            Assert.Equal(signature, decision.Signature);
    }
}
