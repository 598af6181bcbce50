/*
 * Groups symbol placements around an origin and records layout settings (columns, rows, spacing),
 * three role flags and a distance, all fixed at construction. The only mutable state is the target
 * id, set later through SetTargetId. GetMembersByDistance orders the members by their horizontal
 * distance from the group's origin, farthest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CircuitExport
{
    public class WiringGroup
    {
        private readonly string name;

        private readonly ElementId ownerId;

        private readonly XYZ origin;

        /// <summary>
        /// The caller's list is stored directly and Members() returns it, so changes made through
        /// either reference show up in the group.
        /// </summary>
        private readonly List<SymbolPlacement> members;

        private readonly int columns;

        private readonly int rows;

        private readonly int spacing;

        private readonly bool isPrimary;

        private readonly bool isSecondary;

        private readonly bool isDimmed;

        private readonly double distance;

        [System.Runtime.CompilerServices.SpecialName]
        public string Name()
        {
            return name;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public ElementId OwnerId()
        {
            return ownerId;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public XYZ Origin()
        {
            return origin;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public List<SymbolPlacement> Members()
        {
            return members;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int Columns()
        {
            return columns;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int Rows()
        {
            return rows;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int Spacing()
        {
            return spacing;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsPrimary()
        {
            return isPrimary;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsSecondary()
        {
            return isSecondary;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsDimmed()
        {
            return isDimmed;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public double Distance()
        {
            return distance;
        }

        /// <summary>
        /// Null until SetTargetId is called, and it can be replaced at any time afterwards.
        /// </summary>
        private ElementId targetId = null;

        [System.Runtime.CompilerServices.SpecialName]
        public ElementId TargetId()
        {
            return targetId;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetTargetId(ElementId id)
        {
            targetId = id;
        }

        /// <summary>
        /// Layout parameters are stored without checks, so zero or negative columns, rows or
        /// spacing are kept as given.
        /// </summary>
        public WiringGroup(string name, ElementId ownerId, XYZ origin, List<SymbolPlacement> members, int columns = 1, int rows = 1, int spacing = 0, bool isPrimary = false, bool isSecondary = false, bool isDimmed = false, double distance = 0d)
        {
            this.name = name;
            this.ownerId = ownerId;
            this.origin = origin;
            this.members = members;
            this.columns = columns;
            this.rows = rows;
            this.spacing = spacing;
            this.isPrimary = isPrimary;
            this.isSecondary = isSecondary;
            this.isDimmed = isDimmed;
            this.distance = distance;
            // When none of the three flags is set, the group becomes primary. The flags are
            // independent of each other, so several can be true at once.
            if (!IsPrimary() && !IsSecondary() && !IsDimmed())
            {
                this.isPrimary = true;
            }
        }

        /// <summary>
        /// Returns a new list sorted from the farthest member to the nearest. For example, with
        /// origin (0,0,0), members at (1,0,0) and (3,4,10) come out as distance 5 first, then 1.
        /// Members at equal distances keep their original order, since LINQ ordering is stable.
        /// </summary>
        public List<SymbolPlacement> GetMembersByDistance()
        {
            return Members().OrderByDescending(DistanceFromOrigin).ToList();
        }

        /// <summary>
        /// Only X and Y are used, so a difference in height does not change the result.
        /// </summary>
        private static double Distance2D(XYZ first, XYZ second)
        {
            double dx = first.X - second.X;
            double dy = first.Y - second.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private double DistanceFromOrigin(SymbolPlacement placement)
        {
            return Distance2D(placement.Position(), Origin());
        }
    }
}
