using System;
using Microsoft.Xna.Framework;
using Xunit;
using Xunit.Abstractions;

public class SmokeTests
{
    private readonly ITestOutputHelper output;
    public SmokeTests(ITestOutputHelper output) { this.output = output; }

    [Fact]
    public void CreativeFlatWorld()
    {
        using (GameHarness h = new GameHarness())
        {
            h.Frame();
            output.WriteLine("state " + h.Get("GameState") + " mode " + h.Get("CurrentMode"));
            h.Call("HandleMenuAction", new Entry(35, "x"), new GameTime());
            output.WriteLine("state " + h.Get("GameState"));
            h.Pass();
            h.Frame();
            output.WriteLine("state " + h.Get("GameState"));
            for (int i = 0; i < 200; i++) { h.Pass(); if (i % 10 == 0) h.Frame(); }
            output.WriteLine("cam " + h.Get("cameraPosition"));
        }
    }
}
