/*
 * Checks how Player classifies added URLs and how it compares. The cases show that a lowercase
 * video or image extension turns a URL into a wwwstreaming path without the host, and that any
 * other URL stays a web entry with its full address.
 */
using StreamingServer.Model;
using Xunit;

namespace StreamingServer.Tests;

public class PlayerTests
{
    /// <summary>
    /// The match is case-sensitive: a.MP4 is not taken as video and stays a web entry.
    /// </summary>
    [Theory]
    [InlineData("http://h/v/a.mp4", "wwwstreaming/v/a.mp4", Player.MediaType.Video)]
    [InlineData("http://h/v/a.avi", "wwwstreaming/v/a.avi", Player.MediaType.Video)]
    [InlineData("http://h/i/a.jpg", "wwwstreaming/i/a.jpg", Player.MediaType.Image)]
    [InlineData("http://h/i/a.jpeg", "wwwstreaming/i/a.jpeg", Player.MediaType.Image)]
    [InlineData("http://h/i/a.gif", "wwwstreaming/i/a.gif", Player.MediaType.Image)]
    [InlineData("http://h/i/a.png", "wwwstreaming/i/a.png", Player.MediaType.Image)]
    [InlineData("http://h/v/a.MP4", "http://h/v/a.MP4", Player.MediaType.Web)]
    [InlineData("http://h/page.html", "http://h/page.html", Player.MediaType.Web)]
    public void AddTypesByExtensionAndPutsMediaInTheContentFolder(string url, string source, Player.MediaType type)
    {
        var player = new Player(10, 20);
        player.Add(url);
        // Assert.Single also fails if Add produced more or fewer than one entry. The expected
        // entry is built fresh, so the check relies on value comparison.
        Assert.Equal(new Player.SourceMultimedia(source, type), Assert.Single(player.Playlist));
    }

    [Fact]
    public void PlayersAreEqualOnlyWithTheSameTimesAndItemsInTheSameOrder()
    {
        static Player Make(int tiempo, params string[] urls)
        {
            var player = new Player(tiempo, 20);
            foreach (var url in urls) player.Add(url);
            return player;
        }

        // Equal times and the same URLs in the same order give equal players, while swapping the
        // two URLs breaks equality.
        Assert.True(Make(10, "http://h/a.png", "http://h/b") == Make(10, "http://h/a.png", "http://h/b"));
        Assert.True(Make(10, "http://h/a.png", "http://h/b") != Make(10, "http://h/b", "http://h/a.png"));
        // Only the first time differs here, and that alone makes the players unequal.
        Assert.True(Make(10, "http://h/a.png") != Make(11, "http://h/a.png"));
        // Comparing with null gives "not equal" instead of throwing.
        Assert.True(Make(10) != null);
    }
}
