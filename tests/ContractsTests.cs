/*
 * Checks that a membership certificate, including its repeated relay list, survives a protobuf
 * round trip, and that the generated service descriptor is named ControlPlane.
 */
using ControlPlane.Contracts.V1;
using Google.Protobuf;
using Xunit;

namespace Melmera.Tests;

public class ContractsTests
{
    [Fact]
    public void MembershipCertificateRoundTripsThroughTheGeneratedCode()
    {
        var certificate = new MembershipCertificate
        {
            ClientId = "c1",
            NetworkId = "n1",
            AssignedIp = "100.64.0.5",
            RelayHost = "127.0.0.1",
            MemberNodePublicKey = ByteString.CopyFromUtf8("key"),
            AvailableRelays = { new RelayInfo { RelayId = "r1", Host = "127.0.0.1" } },
        };

        // Serializes the certificate to bytes and parses them back; generated messages compare
        // field by field, so Equal covers every field set above.
        var parsed = MembershipCertificate.Parser.ParseFrom(certificate.ToByteArray());
        Assert.Equal(certificate, parsed);
        Assert.Equal("r1", parsed.AvailableRelays[0].RelayId);
        Assert.Equal("ControlPlane", ControlPlane.Contracts.V1.ControlPlane.Descriptor.Name);
    }
}
