using FormsPlatform;
using SF3Patcher.Views;
using Xamarin.Forms;
using Xunit;

namespace SF3Patcher.Tests
{
    [Collection("Views")]
    public class SessionTests
    {
        const int Return = 6, Right = 25;
        const string TryAgain = "Unable to find a game to patch.\nWould you like to try again?";

        [Fact]
        public void WithoutADiscYesAsksAgainAndNoSaysGoodbyeAndEnds()
        {
            var host = new TestHost();
            var app = StandInPlatformServices.OnMainThread(() => new App(host));
            var page = (MainPage)app.MainPage;
            StandInPlatformServices.Render(page, new Rectangle(0, 0, 960, 720));

            host.WaitForText("Searching for games to patch.");
            host.WaitForText(TryAgain);
            host.Press(app.OnKeyDown, app.OnKeyUp, Return);
            host.WaitFor(() => host.Count(t => t == TryAgain) >= 2, "the question asked again");
            Assert.Equal(0, host.Count(t => t.StartsWith("If there are no more discs")));

            host.Press(app.OnKeyDown, app.OnKeyUp, Right);
            host.Press(app.OnKeyDown, app.OnKeyUp, Return);
            host.WaitFor(() => page.alive.IsCompleted, "the session's end");
            Assert.Equal(1, host.Count(t => t == "Goodbye"));
        }
    }
}
