using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Lorrinia.App.Utilities;

namespace Lorrinia.Tests.App;

public class SingleInstanceAppLockTests
{
    [Fact]
    public async Task FirstInstanceTakesTheLockAndALaterOneIsRefused()
    {
        Assert.True(new SingleInstanceAppLock().TryAcquireExclusiveLock([]));

        // Another thread, as a second process would be: a mutex its owner thread takes again is re-entrant.
        Assert.False(await Task.Run(() => new SingleInstanceAppLock().TryAcquireExclusiveLock([])));
    }
}

public class SettingsTests
{
    [Fact]
    public void VpnProtocolDefaultsToThePlainDefaultName()
    {
        // Read from the assembly's metadata: the settings' base class is in the Windows desktop runtime.
        using var pe = new PEReader(File.OpenRead(typeof(SingleInstanceAppLock).Assembly.Location));
        var md = pe.GetMetadataReader();
        var property = md.PropertyDefinitions.Select(md.GetPropertyDefinition).Single(p => md.GetString(p.Name) == "VpnProtocol");

        // The one attribute with an argument is DefaultSettingValue(string): prolog, then the string.
        var values = property.GetCustomAttributes().Select(handle => md.GetBlobReader(md.GetCustomAttribute(handle).Value))
            .Where(blob => blob.Length > 4).Select(blob => { blob.ReadUInt16(); return blob.ReadSerializedString(); });
        Assert.Equal("Default", Assert.Single(values));
    }
}
