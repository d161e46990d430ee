/// <summary>
/// Triangle sets of the mesh-built shapes (device bodies, connectors, oriented tiles), by shape id.
/// The project's sources hold no data for any set, so every id gives the same blank placeholder: the whole cell as a cube
/// (corners in 0..16, two triangles per side); BuildModelInstances needs at least one triangle per shape.
/// </summary>
public static class MeshCache
{
    static readonly CellFace[] Cube = BuildCube();

    public static CellFace[] GetTriangles(int shape)
    {
        return Cube;
    }

    static CellFace[] BuildCube()
    {
        CellFace[] faces = new CellFace[12];
        for (int side = 0; side < 6; side++)
        {
            int axis = side / 2, far = side % 2, u = (axis + 1) % 3, v = (axis + 2) % 3;
            IntVector3[] quad = new IntVector3[4];
            for (int corner = 0; corner < 4; corner++)
            {
                int[] position = new int[3];
                position[axis] = far * 16;
                position[u] = corner == 1 || corner == 2 ? 16 : 0;
                position[v] = corner >= 2 ? 16 : 0;
                quad[corner] = new IntVector3(position[0], position[1], position[2]);
            }
            float sign = far == 1 ? 1f : -1f;
            SingleVector3 normal = new SingleVector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            // Clockwise as seen from outside.
            int second = far == 1 ? 2 : 1, third = far == 1 ? 1 : 2;
            faces[side * 2] = new CellFace { CornerA = quad[0], CornerB = quad[second], CornerC = quad[third], Normal = normal };
            faces[side * 2 + 1] = new CellFace { CornerA = quad[0], CornerB = quad[second + 1], CornerC = quad[third + 1], Normal = normal };
        }
        return faces;
    }
}
