using Xunit;

public class NoiseTableTests
{
    // Worlds are regenerated from their seed on load and by every joiner, so each table must depend on its seed alone.
    [Fact]
    public void SameSeedGivesTheSameNoiseAndAnotherSeedOther()
    {
        NoiseTable first = new NoiseTable(87), again = new NoiseTable(87), other = new NoiseTable(88);
        bool differs = false;
        for (int i = 0; i < 64; i++)
        {
            float x = i * 3.7f, z = i * 1.3f;
            Assert.Equal(first.Sample2DCubic(x, z), again.Sample2DCubic(x, z));
            Assert.Equal(first.Sample3DLinear(x, z, x), again.Sample3DLinear(x, z, x));
            Assert.Equal(first.Hash3(i, 2 * i, 3 * i), again.Hash3(i, 2 * i, 3 * i));
            differs |= first.Sample2DCubic(x, z) != other.Sample2DCubic(x, z);
        }
        Assert.True(differs);
    }
}
