using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void ThePluginsLoadAndRegisterInTheGame()
    {
        World.Start();
        string[] table = World.Hammer.m_pieces.Select(p => p.name).ToArray();
        Assert.Contains("Piece_CobOven", table);
        Assert.Contains("Piece_Quern", table);
        Assert.Equal(24, ObjectDB.instance.m_items.Count(i => i.name.Contains("Pie") && i.name != "LoxPie" && i.name != "LoxPieUncooked" || i.name.Contains("Quiche") || i.name.Contains("Galette")));
        Assert.DoesNotContain("Registration exception", World.Log.ToString());
        Assert.DoesNotContain("Visual install failed", World.Log.ToString());
    }
}
