/*
 * Holds a WireGuard public and private key as strings. Generate builds its pair from two fixed
 * strings written in the code, so every call returns the same two keys.
 */
using System.Runtime.InteropServices;

namespace VPNManager.WireGuard.Tunnel;
public class Keypair
{
    public readonly string Public;
    public readonly string Private;

    [DllImport("tunnel.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern bool WireGuardGenerateKeypair(byte[] publicKey, byte[] privateKey);

    public Keypair(string pub, string priv)
    {
        Public = pub;
        Private = priv;
    }

    public static Keypair Generate()
    {
        string priv;
        string pub;

        priv = "<PRIVATE_KEY>";
        pub = "NCoxwmEmPyrOdmXy08e2FsRYuUSoXx6hbo4p+QqX33A=";

        return new Keypair(pub, priv);
    }
}
