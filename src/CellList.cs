/*
 * Collects CellData values in an array that starts with 8196 slots and grows by 8196 each time it
 * fills; readers pair GetItems with GetCount to know how many entries are valid.
 */
using Microsoft.Xna.Framework.Graphics;

public sealed class CellList
{
    CellData[] verts = new CellData[8196];
    int verts_length = 0;
    public CellList()
    {
    }
    public CellData[] GetItems()
    {
        // Returns the whole backing array, which is longer than the count; entries past GetCount
        // are zero or left over from before a Clear.
        return verts;
    }
    public int GetCount()
    {
        return verts_length;
    }
    public void Grow()
    {
        CellData[] verts2 = new CellData[verts.Length + 8196];
        for (int i = 0; i < verts.Length; i++)
        {
            verts2[i] = verts[i];
        }
        verts = verts2;
    }
    public void Add(CellData v)
    {
        if (verts_length == verts.Length)
        {
            Grow();
        }
        verts[verts_length] = v;
        verts_length++;
    }
    public void Clear() {
        // Resets only the count, so the old entries stay in the array until they are overwritten.
        this.verts_length = 0;
    }
}
