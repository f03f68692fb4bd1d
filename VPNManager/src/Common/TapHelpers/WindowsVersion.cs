/*
 * Windows releases, with Unsupported as the enum's default value.
 */
namespace VPNManager.Common.TapHelpers
{
    public enum WindowsVersion { Unsupported, Seven, Eight, EightOne, Ten }
}
