/// <summary>
/// Shared colour levels and shading factors
/// </summary>
public sealed class Palette
{
    /// <summary>
    /// Every field is a mutable static, so a change made in one place is seen by every user of the
    /// class.
    /// </summary>
    public static float FullBrightness = 1f;
    public static float LightShade = 0.5764706f;
    public static float DarkShade = 0.16078432f;
    public static float HalfLevel = 0.5f;
    public static float HighLevel = 0.75f;
    public static float NearFull = 0.9f;
    public static float PaleLevel = 0.87058824f;
    public static float SoftLevel = 0.78431374f;
    public static float MidTone = 0.4862745f;
    public static float BrightTone = 0.76862746f;
    public static float DeepTone = 0.30588236f;
    public static float DarkestTone = 0.11764706f;
    public static float ShadowTone = 0.2f;
    public static float GreyTone = 0.4627451f;
    public static float LightGreyTone = 0.654902f;
    public static float OutlineWidth = 0.3f;
    public static float OutlineSoftness = 0.4f;
    public static float OutlineFade = 0.7f;
    /// <summary>
    /// Each step is one ninth of its base value, e.g. 0.3 / 9 is about 0.0333. Static initializers
    /// run in declaration order and only once, so the steps use the base values above and do not
    /// follow later changes to them.
    /// </summary>
    public static float OutlineWidthStep = OutlineWidth / 9f;
    public static float OutlineSoftnessStep = OutlineSoftness / 9f;
    public static float OutlineFadeStep = OutlineFade / 9f;
    public static float Level70 = 0.7f;
    public static float Level60 = 0.6f;
    public static float Level30 = 0.3f;
    public static float OffsetX = 0.03f;
    public static float OffsetY = 0.03f;
    public static float OffsetZ = 0.03f;
    /// <summary>
    /// The derived levels multiply the three base levels by 1, 1.1 and 1.2 in single precision;
    /// e.g. HighLight120 is 0.7 * 1.2 = 0.84. Like the steps, they are fixed when the class is
    /// initialised.
    /// </summary>
    public static float BaseHigh = Level70 * 1f;
    public static float BaseMid = Level60 * 1f;
    public static float BaseLow = Level30 * 1f;
    public static float HighLight110 = Level70 * 1.1f;
    public static float MidLight110 = Level60 * 1.1f;
    public static float LowLight110 = Level30 * 1.1f;
    public static float HighLight120 = Level70 * 1.2f;
    public static float MidLight120 = Level60 * 1.2f;
    public static float LowLight120 = Level30 * 1.2f;
}
