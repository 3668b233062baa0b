namespace Tests;

public class SmokeTests
{
    [Fact]
    public void Loads()
    {
        StandInGame game = TestHost.NewLevel();
        game.Carry(4, 60);
        game.Place(4, 40);
        game.Pickup();
        Assert.Contains("pack merge verified", TestHost.Log);
        Assert.Contains("loaded", TestHost.LoadLog);
    }
}
