/// <summary>
/// The process-wide pools of chunk cells, chunks, cell records and their face data.
/// </summary>
public static class Registry
{
	public static readonly EntityPool Resolvers = new EntityPool();

	public static readonly ElementArrayPool Exporters = new ElementArrayPool();

	public static readonly StatePool Parsers = new StatePool();

	public static readonly SecondaryArrayPool Items = new SecondaryArrayPool();

	public static readonly SpriteArrayPool Validators = new SpriteArrayPool();

	public static readonly SpritePool Importers = new SpritePool();
}
