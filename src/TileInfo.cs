/// <summary>
/// Value type of MainGame.tileInfoMap; nothing reads or writes its contents.
/// </summary>
public sealed class TileInfo
{
}
