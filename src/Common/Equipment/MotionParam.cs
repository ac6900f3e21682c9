namespace TALTALOR.Common.Equipment
{
    /// <summary>One axis target of a combined stage move.</summary>
    public class MotionParam
    {
        public Axis Ax;
        public double Pos;

        public override string ToString()
        {
            return Ax + "=" + Pos;
        }
    }
}
