using System.Linq;
using Example;
using UnityEngine;
using Xunit;

public class MovementStateTests : GameTest
{
    [Fact]
    public void Boost_SpawnsAtIntervalWithTheDefaultShader_AndStoppingEndsTheTrail()
    {
        // One at once, then one each 0.07 s, which at 60 frames a second is every fifth frame.
        Assert.Equal(7, Host.Play("boost", 0.5f));
        Material material = GameHost.Materials(GameHost.Afterimages()[0])[0];
        Assert.Equal("Afterimage/Default", material.shader.name);
        Assert.Equal("Default.png", material.GetTexture("_MainTex").name);
        Assert.Equal(CFG.boost.Lifetime.Value, material.GetFloat("_Lifetime"));

        Assert.Equal(0, Host.Play("none", 1f));
        Assert.Empty(GameHost.Afterimages());
    }

    [Fact]
    public void HigherPriorityWins_AndADisabledSpecificStateFallsBackToTheGeneralOne()
    {
        // Boost is requested before the grind trick, so on the first frame its trail spawns once
        // before the grind trick's takes over.
        Host.Play("grindtrickboost", 0.1f);
        Assert.Equal(CFG.boost.Lifetime.Value, TestGame.Floats("_Lifetime")[0]);
        Assert.All(TestGame.Floats("_Lifetime").Skip(1), lifetime => Assert.Equal(CFG.grindboosttrick.Lifetime.Value, lifetime));

        TestGame.Reset();
        CFG.grindboosttrick.Enabled.Value = false;
        CFG.grindtrick.Enabled.Value = true;
        try
        {
            Host.Play("grindtrickboost", 0.1f);
            Assert.All(TestGame.Floats("_Lifetime").Skip(1), lifetime => Assert.Equal(CFG.grindtrick.Lifetime.Value, lifetime));
        }
        finally
        {
            CFG.grindboosttrick.Enabled.Value = true;
            CFG.grindtrick.Enabled.Value = false;
        }
    }

    [Fact]
    public void ADisabledState_SpawnsNothing()
    {
        CFG.boost.Enabled.Value = false;
        try
        {
            Assert.Equal(0, Host.Play("boost", 0.3f));
        }
        finally
        {
            CFG.boost.Enabled.Value = true;
        }
    }

    [Fact]
    public void AReplacedVisual_IsReleased_AndItsTrailStops()
    {
        Host.Play("boost", 0.1f);
        Reptile.CharacterVisual original = Host.Player.characterVisual;
        Reptile.CharacterVisual replacement = GameHost.MakeVisual(Host.Player.transform);
        Host.Player.characterVisual = replacement;
        try
        {
            // Only the new visual's trail runs: one afterimage at once, then one each fifth frame.
            Assert.Equal(7, Host.Play("boost", 0.5f));
        }
        finally
        {
            Host.Player.characterVisual = original;
            Host.Frame("none");
            Object.Destroy(replacement.gameObject);
        }
    }

    [Fact]
    public void ChangingTheIntervalWhileBoosting_RestartsTheTrailWithIt()
    {
        Host.Play("boost", 0.2f);
        float interval = CFG.boost.Interval.Value;
        CFG.boost.Interval.Value = 0.2f;
        try
        {
            // At once, then after 12 and 24 frames.
            Assert.Equal(3, Host.Play("boost", 0.5f));
        }
        finally
        {
            CFG.boost.Interval.Value = interval;
        }
    }
}
