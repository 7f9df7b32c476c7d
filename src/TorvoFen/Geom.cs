namespace TorvoFen
{
    /// 2-D point (Geometry.LeaderEndPt).
    public class Pt
    {
        public double X;
        public double Y;
    }

    /// Length and angle of a line (Geometry.LineGeomOf).
    public class LineGeom
    {
        public double Length;
        public double AngleDeg;
    }
}
