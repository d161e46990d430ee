/*
 * Integer 3D coordinate built from three values. It prints as X, Y and Z joined by the same
 * StringTable separator the other grid types use.
 */
namespace SPGame
{
    public struct GridCoord
    {
        #region 字段

        public int X;
        public int Y;
        public int Z;


        #endregion
        public GridCoord(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }


        public override string ToString()
        {
            return X + StringTable.GetUnsigned(328279941) +
                Y + StringTable.GetUnsigned(328279941) + Z;
        }
    }
}
