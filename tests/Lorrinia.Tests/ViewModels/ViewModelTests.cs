/*
 * Tests of the dialog view models and the banner view model. DialogContextBuilder builds quit and
 * sign-out contexts whose optional second step is a Step2ViewModel that asks for a code. A second
 * step that is showing a validation error is reused by the next context until its countdown clears
 * it. BannerViewModel shows a BannerService banner only on the pages in its scope, tracking the
 * current page through PageChangingCallback.
 */
using Lorrinia.Entities;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Enums;
using Lorrinia.Services;
using Lorrinia.SharedResources.Strings;
using Lorrinia.ViewModels.Components;
using Lorrinia.ViewModels.Dialogs;

namespace Lorrinia.Tests.ViewModels;

public class DialogTests
{
    /// <summary>
    /// A shared no-op command, compared by reference to check that it becomes the primary button
    /// command.
    /// </summary>
    private static readonly RelayCommand Confirm = new(() => { });

    private static Step2ViewModel? SecondStep(DialogContextBuilder builder, bool singleStep) =>
        (Step2ViewModel?)builder.CreateSignOutContext(Confirm, singleStep).StepsContext!.SecondStep;

    [Fact]
    public void ConfirmDialogAsksForTheCodeOnlyWhenSignOutIsDisabled()
    {
        // Both texts must exist in the resources, or the equality checks below would compare
        // nulls.
        string? quitTitle = NotificationText.GetText("QuitTitle"), signOutDescription = NotificationText.GetText("SignOutConfirmDescription");
        Assert.NotNull(quitTitle);
        Assert.NotNull(signOutDescription);
        var builder = new DialogContextBuilder();
        var quit = builder.CreateQuitContext(Confirm, singleStep: true);

        // A single-step quit dialog has no code step, and its first step carries the quit title.
        Assert.Null(quit.StepsContext!.SecondStep);
        Assert.Equal(quitTitle, quit.StepsContext.FirstStep!.Title);
        Assert.Same(Confirm, quit.PrimaryButtonCommand);
        Assert.Equal(signOutDescription, SecondStep(builder, singleStep: false)!.Message);
    }

    [Fact]
    public void CodeIsValidOnlyAtSixCharacters()
    {
        var step = new Step2ViewModel("title", "message", "retry");

        // Only exactly six characters count: five and seven are both invalid.
        step.Code = "12345";
        Assert.False(step.IsCodeValid);
        step.Code = "123456";
        Assert.True(step.IsCodeValid);
        step.Code = "1234567";
        Assert.False(step.IsCodeValid);
    }

    [Fact]
    public async Task StepShowingItsErrorIsReusedUntilTheCountdownClearsCodeAndError()
    {
        var builder = new DialogContextBuilder();
        var first = SecondStep(builder, singleStep: false)!;
        var step = SecondStep(builder, singleStep: false)!;
        // While no error is showing, each call builds a new second step.
        Assert.NotSame(first, step);

        step.Code = "654321";
        step.ShowValidationError();
        var cleared = new TaskCompletionSource();
        step.ValidationStateChanged += (s, hasError) => { if (!hasError) cleared.TrySetResult(); };

        // Instead of building a new step, the quit context is handed the step still showing its
        // error, which takes the quit message.
        var reused = (Step2ViewModel)builder.CreateQuitContext(Confirm, singleStep: false).StepsContext!.SecondStep!;
        Assert.Same(step, reused);
        Assert.Equal(NotificationText.GetText("QuitConfirmDescription"), reused.Message);
        // The error text is the retry message with its <number> placeholder filled in with 15.
        Assert.Equal(NotificationText.GetText("RetryMessage")!.Replace("<number>", "15"), reused.ValidationErrorMessage);

        // Waits up to 20 seconds for the countdown to clear the error; after that the code is
        // emptied and the next call builds a new step again.
        await cleared.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.False(reused.HasValidationError);
        Assert.Equal(string.Empty, reused.Code);
        Assert.NotSame(reused, SecondStep(builder, singleStep: false));
    }
}

public class BannerViewModelTests
{
    [Fact]
    public void ScopedBannerShowsOnlyOnItsPages()
    {
        var service = new BannerService();
        var banner = new BannerViewModel(service);
        // The view model starts on the Login page.
        banner.PageChangingCallback(ApplicationPage.Login);

        // Scoped to Home, the banner stays hidden on Login and shows once the page changes to
        // Home.
        service.OpenBanner(new BannerContext { BannerType = BannerType.Reconnecting, DisplayScope = [ApplicationPage.Home] });
        Assert.False(banner.IsVisible);
        banner.PageChangingCallback(ApplicationPage.Home);
        Assert.True(banner.IsVisible);

        service.CloseBanner();
        Assert.False(banner.IsVisible);
        // A banner with no DisplayScope shows on the current page, Home.
        service.OpenBanner(new BannerContext { BannerType = BannerType.Update });
        Assert.True(banner.IsVisible);
    }
}
