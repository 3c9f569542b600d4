// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry): plain 2D/3D points and vectors,
// only the members the plug-in calls. Civil 3D is not on these machines; see README.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public double GetDistanceTo(Point2d other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));

        public override string ToString() => $"({X},{Y})";
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d other) =>
            Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>
    /// In this stub it is a plain List, unlike AutoCAD's Point3dCollection, which wraps a native
    /// object and is disposable.
    /// </summary>
    public class Point3dCollection : List<Point3d>
    {
    }
}
