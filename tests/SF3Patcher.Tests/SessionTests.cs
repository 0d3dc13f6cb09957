/*
 * An end-to-end run of the app with TestHost as its host. With no disc to read, the app asks
 * whether to try again. The test answers by clicking, and checks that a click on Yes asks again
 * and a click on No says goodbye, whichever button is highlighted at the time. It also watches the
 * message box to check that it becomes visible while its opacity is still 0.
 */
using FormsPlatform;
using SF3Patcher.Views;
using Xamarin.Forms;
using Xunit;

namespace SF3Patcher.Tests
{
    [Collection("Views")]
    public class SessionTests
    {
        const int Right = 25;
        const string TryAgain = "Unable to find a game to patch.\nWould you like to try again?";

        [Fact]
        public void WithoutADiscYesAsksAgainAndNoSaysGoodbyeAndEnds()
        {
            var host = new TestHost();
            var app = StandInPlatformServices.OnMainThread(() => new App(host));
            var page = (MainPage)app.MainPage;
            var box = page.FindByName<MessageBox>("MessageBox");
            double? shownAt = null;
            // Only the opacity at the first moment the box becomes visible is kept, because ??=
            // ignores later changes.
            box.PropertyChanged += (sender, e) => { if (e.PropertyName == "IsVisible" && box.IsVisible) shownAt ??= box.Opacity; };
            StandInPlatformServices.Render(page, new Rectangle(0, 0, 960, 720));

            host.WaitForText("Searching for games to patch.");
            host.WaitForText(TryAgain);
            var input = page.FindByName<InputBox>("InputBox");
            var yes = input.FindByName<AnimatedGIF>("YesButton");
            var no = input.FindByName<AnimatedGIF>("NoButton");
            void Click(AnimatedGIF button)
            {
                var bounds = StandInPlatformServices.OnMainThread(() => input.AbsolutePoint(button));
                // Only the mouse-up reaches the app, which is enough to answer the clicked button.
                StandInPlatformServices.OnMainThread(() => { app.OnMouseUp(host, (float)bounds.Center.X, (float)bounds.Center.Y); return true; });
            }

            // A click answers the button clicked, whichever is highlighted: Yes while No is
            // highlighted asks again...
            host.Press(app.OnKeyDown, app.OnKeyUp, Right);
            // The wait also requires the question to have faded in, so the click isn't lost during
            // the fade.
            host.WaitFor(() => no.IsPlaying && input.Opacity >= 0.9, "No highlighted");
            Click(yes);
            // A second TryAgain shows Yes was taken. The absence of the "no more discs" text shows
            // No was not.
            host.WaitFor(() => host.Count(t => t == TryAgain) >= 2, "the question asked again");
            Assert.Equal(0, host.Count(t => t.StartsWith("If there are no more discs")));

            // ...and No while Yes is highlighted says goodbye.
            host.WaitFor(() => yes.IsPlaying && input.Opacity >= 0.9, "Yes highlighted");
            Click(no);
            // page.alive completes once the session ends.
            host.WaitFor(() => page.alive.IsCompleted, "the session's end");
            Assert.Equal(1, host.Count(t => t == "Goodbye"));
            // The hidden message box is shown before it fades in, not after.
            Assert.Equal(0, shownAt);
        }
    }
}
