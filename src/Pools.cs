/*
 * Binds ArrayPool and ObjectPool to concrete element types. EntityPool also prepares each chunk it
 * hands out.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class ElementArrayPool : ArrayPool<CellInfo> {
}
public sealed class SecondaryArrayPool : ArrayPool<EntityRecord> {
}
public sealed class StatePool : ObjectPool<EntityRecord> {
}
public sealed class EntityPool : ObjectPool<TileChunk> {
    /// <summary>
    /// Calls Initialize with num on every chunk, whether newly created or reused.
    /// </summary>
    internal TileChunk RentWithId(int num) {
        TileChunk chunk = Rent();
        chunk.Initialize(num);
        return chunk;
    }
}
public sealed class SpritePool : ObjectPool<FaceData> {
}
public sealed class SpriteArrayPool : ArrayPool<FaceData> {
}
public sealed class EmptyTypeSeven {
}
public sealed class EmptyTypeEight {
}
public sealed class EmptyTypeNine {
}
public sealed class EmptyTypeTen {
}
public sealed class EmptyTypeEleven {
}
public sealed class EmptyTypeTwelve {
}
public sealed class EmptyTypeThirteen {
}
