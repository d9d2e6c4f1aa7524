/*
 * Holds one reorientation result: nine matrix values defaulting to the 3x3 identity, two angles,
 * and a three-value centre.
 */
namespace PostReconProcess
{
    public class CardiacReorientationInfo
    {
        private double[] dMatrix = new double[9] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        public double[] RotationMatrix
        {
            // Both accessors copy, so a returned or passed-in array can't alter the stored matrix.
            // The setter takes the first nine values and throws on a shorter array.
            get { return new double[9] { dMatrix[0], dMatrix[1], dMatrix[2], dMatrix[3], dMatrix[4], dMatrix[5], dMatrix[6], dMatrix[7], dMatrix[8] }; }
            set { dMatrix = new double[9] { value[0], value[1], value[2], value[3], value[4], value[5], value[6], value[7], value[8]}; }
        }

        private double dAlphaAngle = 0;
        public double Alpha { get => dAlphaAngle; set => dAlphaAngle = value; }

        private double dBetaAngle = 0;
        public double Beta { get => dBetaAngle; set => dBetaAngle = value; }

        private double[] dGeneralEllipsoidCenter = new double[3];
        /// <summary>
        /// Same copy rule with three values.
        /// </summary>
        public double[] EllipsoidCenter { get => new double[3] { dGeneralEllipsoidCenter[0], dGeneralEllipsoidCenter[1], dGeneralEllipsoidCenter[2]}; set => dGeneralEllipsoidCenter = new double[] { value[0], value[1], value[2] }; }
    }
}
