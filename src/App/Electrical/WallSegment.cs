/*
 * One piece of a room outline: the boundary curve, the wall behind it (null where no wall bounds
 * the room) and the curve length in internal feet, kept in Offset.
 */
using Autodesk.Revit.DB;

namespace App.Electrical
{
    public struct WallSegment
    {
        public Curve Boundary;
        public Wall Wall;
        public double Offset;
    }
}
