/// <summary>
/// Stores three vertex positions and a normal as public fields, with nothing here deriving the
/// normal from the vertices.
/// </summary>
public sealed class Triangle
{
    public SingleVector3 VertexA;
    public SingleVector3 VertexB;
    public SingleVector3 VertexC;
    public SingleVector3 Normal;

    public Triangle()
    {
    }
}
