using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Lorrinia.Entities.DTOs.Networks;
using Lorrinia.Entities.Enums;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.Tests.Entities;

namespace Lorrinia.Tests.Infrastructure;

public class LogCryptoTests
{
    [Fact]
    public void RecordOpensOnlyWithItsUsersKeyAndRefusesTampering()
    {
        // Keys come from the email alone, so the same address yields the same key again in the
        // support-package test.
        var alice = LogCrypto.KeyForEmail("alice@example.com");
        var bob = LogCrypto.KeyForEmail("bob@example.com");
        var record = LogCrypto.Seal("connected", alice)!;
        // OpenRecord looks up the key by the fingerprint in front of the record, so the map is
        // keyed by each key's Fingerprint.
        var keys = new Dictionary<string, byte[]> { [LogCrypto.Fingerprint(alice)] = alice };

        Assert.Equal("connected", Encoding.UTF8.GetString(LogCrypto.OpenRecord(record, keys)!));
        // A map that holds only another user's fingerprint finds no key, and the result is null.
        Assert.Null(LogCrypto.OpenRecord(record, new Dictionary<string, byte[]> { [LogCrypto.Fingerprint(bob)] = bob }));
        // Here the fingerprint matches but the key behind it is wrong, so opening must fail on the
        // key itself and not just on the lookup.
        Assert.Null(LogCrypto.OpenRecord(record, new Dictionary<string, byte[]> { [LogCrypto.Fingerprint(alice)] = bob }));

        // A record has the form "fingerprint:base64", as rebuilt below; the part after the first
        // colon is decoded so that one byte can be altered.
        var blob = Convert.FromBase64String(record[(record.IndexOf(':') + 1)..]);
        // Flipping one bit of the last byte must make OpenRecord return null rather than altered
        // text.
        blob[^1] ^= 1;
        Assert.Null(LogCrypto.OpenRecord($"{LogCrypto.Fingerprint(alice)}:{Convert.ToBase64String(blob)}", keys));
    }
}

public class CertificateUtilityTests
{
    [Fact]
    public async Task ReadReturnsTheLastValueSavedUnderThatSubjectOnly()
    {
        // A fresh subject on each run keeps certificates left by other runs out of the lookup.
        var subject = "lorrinia-test-" + Guid.NewGuid().ToString("N");
        // The store is opened read-write so that the finally block can remove what the saves
        // added.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
        try
        {
            await CertificateUtility.SaveStringToCertificateStoreAsync("old", subject);
            await CertificateUtility.SaveStringToCertificateStoreAsync("new", subject);
            // A value saved under a longer subject must not be returned when the shorter subject
            // is read.
            await CertificateUtility.SaveStringToCertificateStoreAsync("other", subject + "-other");

            Assert.Equal("new", await CertificateUtility.ReadStringFromCertificateStoreAsync(subject));
            Assert.Equal(2, store.Certificates.Find(X509FindType.FindBySubjectName, subject, false).Count);
        }
        finally
        {
            // Cleanup runs even when an assertion fails and removes the certificates found for the
            // test subject.
            store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectName, subject, false));
        }
    }
}

public class GatewayProbeTests
{
    [Fact]
    public void DeadGatewayReadsUnreachableUntilResurrected_AndPurgeDropsIt()
    {
        // The probe cache is static and keyed by gateway id, so a new Guid keeps entries from
        // earlier tests out.
        var gateway = new Gateway { Id = Guid.NewGuid().ToString(), Status = GatewayStatus.ACTIVE };
        var network = NetworkModelTests.Model(gateway);
        PingProbeManager.RecordRtt(gateway.Id, 40);
        // Marking the gateway dead overrides the 40 just recorded: the restore below writes
        // 1000000, and IsReady is false.
        PingProbeManager.MarkAsDied(gateway.Id);

        PingProbeManager.RestoreCachedRtt(network);
        Assert.Equal(1000000, gateway.RoundtripTime);
        Assert.False(gateway.IsReady());

        // ResurrectGateways clears the dead mark, so the 25 recorded next is what RestoreCachedRtt
        // copies onto the gateway.
        PingProbeManager.ResurrectGateways();
        PingProbeManager.RecordRtt(gateway.Id, 25);
        PingProbeManager.RestoreCachedRtt(network);
        Assert.Equal(25, gateway.RoundtripTime);

        PingProbeManager.PurgeCache([gateway.Id]);
        // The round-trip is reset by hand so the assertion can show that RestoreCachedRtt writes
        // nothing once the id has been purged.
        gateway.RoundtripTime = null;
        PingProbeManager.RestoreCachedRtt(network);
        Assert.Null(gateway.RoundtripTime);
    }

    [Fact]
    public async Task ProbeRecordsTheRoundTripOfAnAnsweringGatewayAndMarksASilentOneDead()
    {
        using var listener = new TcpListener(IPAddress.Parse("127.0.0.3"), 9090);
        listener.Start();
        // Each accepted connection gets one read of up to 4096 bytes and a fixed empty 200
        // response, and the using closes it afterwards.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                await stream.ReadAsync(new byte[4096]);
                await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            }
        });
        var alive = new Gateway { Id = Guid.NewGuid().ToString(), PublicIp = "127.0.0.3", Status = GatewayStatus.ACTIVE };
        var silent = new Gateway { Id = Guid.NewGuid().ToString(), PublicIp = "127.0.0.4", Status = GatewayStatus.ACTIVE };
        var network = NetworkModelTests.Model(alive, silent);

        // One refresh probes both gateways of the network: the answering one becomes ready, and
        // the silent one gets 1000000, the same value a gateway marked dead reads.
        await network.RefreshGatewaysRTT();

        Assert.True(alive.IsReady());
        Assert.Equal(1000000, silent.RoundtripTime);
        // With an empty collection passed in, the only ready gateway must be the one returned.
        Assert.Same(alive, network.GetFastestGateway([]));
    }
}

public class NetworkUtilitiesTests
{
    [Fact]
    public void ParseIpAddress_TakesTheTunnelIPv4FromTheInterfaceSection()
    {
        // Address lists an IPv6 entry before the IPv4 one, and other IPv4 values appear under DNS
        // and AllowedIPs; only the Interface section's IPv4, without its prefix length, must come
        // back.
        const string config = "[Interface]\nPrivateKey = abc=\nAddress = fd00::2/128, 10.8.0.2/32\nDNS = 10.8.0.1\n\n[Peer]\nAllowedIPs = 0.0.0.0/1,128.0.0.0/1\n";

        Assert.Equal("10.8.0.2", config.ParseIpAddress());
        // An Interface section with no Address line yields null.
        Assert.Null("[Interface]\nPrivateKey = abc=\n".ParseIpAddress());
    }

    [Fact]
    public async Task ProbeRouteGuard_RemembersAddressesNewestFirstPerHost()
    {
        ProbeRouteGuard.Remember("probe.example", ["192.0.2.1", "192.0.2.2"]);
        ProbeRouteGuard.Remember("probe.example", ["192.0.2.1"]);
        // Resolving localhost feeds its loopback address into KnownProbeIps, which is checked
        // below.
        await ProbeRouteGuard.LearnAddressesAsync(["localhost"]);

        Assert.Equal(["192.0.2.1", "192.0.2.2"], ProbeRouteGuard.KnownAddressesFor("probe.example"));
        // A host that was never remembered gives an empty list, not null.
        Assert.Empty(ProbeRouteGuard.KnownAddressesFor("other.example"));
        Assert.Contains("127.0.0.1", ProbeRouteGuard.KnownProbeIps);
    }
}
