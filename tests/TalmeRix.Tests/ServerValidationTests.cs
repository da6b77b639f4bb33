/*
 * Pins down ServerValidation: what a server entry needs, and which feed addresses are allowed.
 */
using TalmeRix.Services;

namespace TalmeRix.Tests;

public class ServerValidationTests
{
    [Fact]
    public void AServerNeedsANameAnIpv4AddressAndAPort()
    {
        Assert.True(ServerValidation.IsValid(new ServerEntry { Name = "LAN", Address = "192.168.1.20", Port = 27015 }));
        Assert.False(ServerValidation.IsValid(null));
        Assert.False(ServerValidation.IsValid(new ServerEntry { Name = " ", Address = "192.168.1.20" }));
        // 91 characters is expected to be too long for a name.
        Assert.False(ServerValidation.IsValid(new ServerEntry { Name = new string('x', 91), Address = "192.168.1.20" }));
        // A host name, and then an IPv6 loopback, are refused: the address has to be IPv4.
        Assert.False(ServerValidation.IsValid(new ServerEntry { Address = "play.example" }));
        Assert.False(ServerValidation.IsValid(new ServerEntry { Address = "::1" }));
        // Ports 0 and 65536, each just outside 1 to 65535, are refused.
        Assert.False(ServerValidation.IsValid(new ServerEntry { Address = "192.168.1.20", Port = 0 }));
        Assert.False(ServerValidation.IsValid(new ServerEntry { Address = "192.168.1.20", Port = 65536 }));
    }

    [Fact]
    public void AFeedAddressIsHttpsOrLocalHttp()
    {
        Assert.True(ServerValidation.IsSafeApiUri("https://feed.example/servers"));
        Assert.True(ServerValidation.IsSafeApiUri("http://localhost:5000/servers"));
        Assert.True(ServerValidation.IsSafeApiUri("http://127.0.0.1:5000/servers"));
        Assert.False(ServerValidation.IsSafeApiUri("http://feed.example/servers"));
        Assert.False(ServerValidation.IsSafeApiUri("ftp://localhost/servers"));
        Assert.False(ServerValidation.IsSafeApiUri("/servers"));
    }
}
