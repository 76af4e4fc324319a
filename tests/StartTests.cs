/*
 * Starts the world, then checks that the hammer lists both new pieces, that the item database
 * holds the expected model-carrying items, and that the log records no registration or
 * visual-install failure.
 */
using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void ThePluginsLoadAndRegisterInTheGame()
    {
        World.Start();
        // Pieces are matched only by their object name.
        string[] table = World.Hammer.m_pieces.Select(p => p.name).ToArray();
        Assert.Contains("Piece_CobOven", table);
        Assert.Contains("Piece_Quern", table);
        // Each pie item carries its model holder.
        Assert.Equal(24, ObjectDB.instance.m_items.Count(i => i.GetComponentsInChildren<UnityEngine.Transform>(true).Any(t => t.name.StartsWith("SybeVia_R34_"))));
        Assert.DoesNotContain("Registration exception", World.Log.ToString());
        Assert.DoesNotContain("Visual install failed", World.Log.ToString());
    }
}
