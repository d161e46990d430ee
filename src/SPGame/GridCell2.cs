/*
 * Integer 3D grid cell that can be shifted by an IntVector3 or subtracted from another cell. It
 * prints as its three components joined by a StringTable separator.
 */
namespace SPGame
{
    public struct GridCell2
    {
        #region 字段
        public int X, Y, Z;



        #endregion

        /// <summary>
        /// Fills all three axes with x, so GridCell2(4) is (4,4,4).
        /// </summary>
        public GridCell2(int x)
        {
            X = x;
            Y = x;
            Z = x;

        }
        public override string ToString()
        {
            return X + StringTable.GetUnsigned(328279941) +
                Y + StringTable.GetUnsigned(328279941) + Z;
        }
        public static GridCell2 operator +(GridCell2 q, IntVector3 fd)
        {
            GridCell2 w;
            w.X = q.X + fd.X;
            w.Y = q.Y + fd.Y;
            w.Z = q.Z + fd.Z;
            return w;
        }
        /// <summary>
        /// The result is a GridCell2, so (5,2,1) minus (1,1,1) gives the cell (4,1,0).
        /// </summary>
        public static GridCell2 operator -(GridCell2 q, GridCell2 fd)
        {
            GridCell2 w;
            w.X = q.X - fd.X;
            w.Y = q.Y - fd.Y;
            w.Z = q.Z - fd.Z;
            return w;
        }

    }

}
