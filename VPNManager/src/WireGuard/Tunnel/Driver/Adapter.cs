/*
 * Opens a wireguard-nt adapter by name through wireguard.dll and decodes the driver's
 * configuration blob into per-peer traffic counters, endpoints and last handshake times. The
 * constructor opens the handle and throws if that fails, and the finalizer closes it.
 * GetConfiguration asks the driver for the blob, growing the buffer until it fits. It then walks
 * the blob as an interface header followed by the peers, with each peer followed by its allowed-IP
 * entries, which are skipped.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace VPNManager.WireGuard.Tunnel.Driver;

/// <summary>
/// A wireguard-nt adapter opened by name through wireguard.dll, read for its runtime peer
/// statistics.
/// </summary>
public class Adapter
{
    [DllImport("wireguard.dll", EntryPoint = "WireGuardOpenAdapter", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    private static extern IntPtr OpenAdapter([MarshalAs(UnmanagedType.LPWStr)] string name);

    [DllImport("wireguard.dll", EntryPoint = "WireGuardCloseAdapter", CallingConvention = CallingConvention.StdCall)]
    private static extern void CloseAdapter(IntPtr adapter);

    [DllImport("wireguard.dll", EntryPoint = "WireGuardGetConfiguration", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    private static extern bool GetConfiguration(IntPtr adapter, byte[] iface, ref uint bytes);

    /// <summary>
    /// Returned when the buffer is too small; the call then writes the size it needs into the bytes
    /// argument.
    /// </summary>
    private const int ERROR_MORE_DATA = 234;
    /// <summary>
    /// Windows address-family values as stored in the family field of SOCKADDR_INET.
    /// </summary>
    private const ushort AF_INET = 2;
    private const ushort AF_INET6 = 23;

    // Sizes and offsets of WIREGUARD_INTERFACE, WIREGUARD_PEER and WIREGUARD_ALLOWED_IP
    // (wireguard.h; each struct is 8-byte aligned).
    private const int InterfaceSize = 80;
    private const int InterfacePeersCountOffset = 72;
    private const int PeerSize = 136;
    private const int PeerEndpointOffset = 76;
    private const int PeerTxBytesOffset = 104;
    private const int PeerRxBytesOffset = 112;
    private const int PeerLastHandshakeOffset = 120;
    private const int PeerAllowedIpsCountOffset = 128;
    private const int AllowedIpSize = 24;

    /// <summary>
    /// Nonzero once the constructor returns; only the finalizer closes it.
    /// </summary>
    private readonly IntPtr _handle;

    public Adapter(string name)
    {
        _handle = OpenAdapter(name);
        if (_handle == IntPtr.Zero)
        {
            // SetLastError on the import lets GetLastWin32Error report why the open failed, for
            // example when no adapter has that name.
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    ~Adapter()
    {
        CloseAdapter(_handle);
    }

    public Interface GetConfiguration()
    {
        // The bytes argument goes in as the buffer size and comes back as the size the driver
        // needs.
        uint bytes = 4096;
        var buffer = new byte[bytes];
        // On ERROR_MORE_DATA the buffer is reallocated at the reported size and the call is
        // retried; the loop allows for the configuration growing between calls, and any other
        // error throws.
        while (!GetConfiguration(_handle, buffer, ref bytes))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ERROR_MORE_DATA)
            {
                throw new Win32Exception(error);
            }
            buffer = new byte[bytes];
        }

        var data = buffer.AsSpan();
        // The peer count is a little-endian 32-bit value at offset 72 of the header, so a count of
        // 2 gives Peer[2].
        var peers = new Peer[BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(InterfacePeersCountOffset))];
        // The first peer starts right after the 80-byte interface header.
        int offset = InterfaceSize;
        for (int i = 0; i < peers.Length; i++)
        {
            var peer = data.Slice(offset, PeerSize);
            // A FILETIME in 100 ns ticks since 1601 UTC; 0 means no handshake yet and becomes
            // default(DateTime).
            var lastHandshake = BinaryPrimitives.ReadInt64LittleEndian(peer.Slice(PeerLastHandshakeOffset));
            peers[i] = new Peer
            {
                Endpoint = ReadEndpoint(peer.Slice(PeerEndpointOffset)),
                TxBytes = BinaryPrimitives.ReadUInt64LittleEndian(peer.Slice(PeerTxBytesOffset)),
                RxBytes = BinaryPrimitives.ReadUInt64LittleEndian(peer.Slice(PeerRxBytesOffset)),
                LastHandshake = lastHandshake == 0 ? default : DateTime.FromFileTimeUtc(lastHandshake),
            };
            // Each peer's allowed-IP entries sit between it and the next peer. A peer at offset 80
            // with 2 allowed IPs puts the next one at 80 + 136 + 2 × 24 = 264.
            offset += PeerSize + (int)BinaryPrimitives.ReadUInt32LittleEndian(peer.Slice(PeerAllowedIpsCountOffset)) * AllowedIpSize;
        }

        return new Interface { Peers = peers };
    }

    // SOCKADDR_INET: family, then the port in network order, then the IPv4 address, or for IPv6
    // the flow info, the address and the scope id.
    private static IPEndPoint ReadEndpoint(ReadOnlySpan<byte> sockaddr)
    {
        // The family is little-endian, and the port is in network order, so it is read big-endian.
        var family = BinaryPrimitives.ReadUInt16LittleEndian(sockaddr);
        var port = BinaryPrimitives.ReadUInt16BigEndian(sockaddr.Slice(2));
        return family switch
        {
            AF_INET => new IPEndPoint(new IPAddress(sockaddr.Slice(4, 4)), port),
            AF_INET6 => new IPEndPoint(new IPAddress(sockaddr.Slice(8, 16), BinaryPrimitives.ReadUInt32LittleEndian(sockaddr.Slice(24))), port),
            _ => new IPEndPoint(IPAddress.Any, 0),
        };
    }

    /// <summary>
    /// Only the peer list is filled from the blob; no other interface field is read.
    /// </summary>
    public class Interface
    {
        public Peer[] Peers = Array.Empty<Peer>();
    }

    public class Peer
    {
        public ulong RxBytes;
        public ulong TxBytes;
        public IPEndPoint Endpoint = new IPEndPoint(IPAddress.Any, 0);
        public DateTime LastHandshake;
    }
}
