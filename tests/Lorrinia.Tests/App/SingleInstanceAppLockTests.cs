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
