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

    [Fact]
    public void SignInLinkBecomesTheSignInContext()
    {
        var context = SingleInstanceAppLock.ReadSignInContext(
            "LORRINIA://sign-in?accessToken=a%2Bb.c&refreshToken=r-1&workspace=acme&userId=u-7&email=jo%2Btest%40acme.example&firstName=J%C3%B6&lastName=Doe");

        Assert.Equal(("a+b.c", "r-1", "acme"), (context.AccessToken, context.RefreshToken, context.Workspace));
        Assert.Equal(("u-7", "jo+test@acme.example", "Jö", "Doe"), (context.User!.Id, context.User.Email, context.User.FirstName, context.User.LastName));
    }
}
