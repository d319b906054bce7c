/*
 * A mutable value type of public double fields and one bool flag, with no methods; assignment
 * copies it, so changes to a copy do not reach the original.
 */
namespace MSLAeroshell
{
    public struct EntryRangeState
    {
        public double Radius;
        public double GravityParameter;
        public double AtmosphereDepth;
        public double Altitude;
        public double Speed;
        public double Gamma;
        public double Mass;
        public double Ballast;
        public double ReferenceArea;
        public double Cd;
        public double LiftDrag;
        public bool AutoRelease;
        public double ReleaseSpeed;
        public double HeadingSpeed;
    }
}
