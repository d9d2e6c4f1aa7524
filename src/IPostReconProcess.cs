/*
 * Defines an axis-aligned ellipsoid that selects voxels, and the interface of post-reconstruction
 * image operations that PostProcess implements. The ellipsoid tests compare the sum
 * (dx/a)²+(dy/b)²+(dz/c)² with 1, and doMaskingAndCentering takes such an ellipsoid as its mask.
 */
using System.Collections.Generic;
using NovelDicomInfo;
using NovelImageObjectNS;

namespace PostReconProcess
{
    //if these paramter classes are set as struct, the struct will have fields although it is internal
    public class MaskingEllipsoid
    {
        double m_dCenterX = 0;
        double m_dCenterY = 0;
        double m_dCenterZ = 0;

        double m_da = 0;
        double m_db = 0;
        double m_dc = 0;

        /// <summary>
        /// Squared half-lengths are cached for the tests. The constructor and the half-length
        /// setters recompute them, so any other write to the half-lengths must do the same.
        /// </summary>
        double m_dsqra = 0;
        double m_dsqrb = 0;
        double m_dsqrc = 0;

        public MaskingEllipsoid(double a, double b, double c, double dCenterX = 0, double dCenterY = 0, double dCenterZ = 0)
        {
            m_dCenterX = dCenterX;
            m_dCenterY = dCenterY;
            m_dCenterZ = dCenterZ;

            m_da = a;
            m_db = b;
            m_dc = c;

            m_dsqra = m_da * m_da;
            m_dsqrb = m_db * m_db;
            m_dsqrc = m_dc * m_dc;
        }

        public double CenterOnAxisX { get => m_dCenterX; set => m_dCenterX = value; }
        public double CenterOnAxisY { get => m_dCenterY; set => m_dCenterY = value; }
        public double CenterOnAxisZ { get => m_dCenterZ; set => m_dCenterZ = value; }

        public double HalfLenOfPrincipleAxisAlongX { get => m_da; set { m_da = value; m_dsqra = m_da * m_da; } }
        public double HalfLenOfPrincipleAxisAlongY { get => m_db; set { m_db = value; m_dsqrb = m_db * m_db; } }
        public double HalfLenOfPrincipleAxisAlongZ { get => m_dc; set { m_dc = value; m_dsqrc = m_dc * m_dc; } }

        /// <summary>
        /// Strictly inside: with a=b=c=2 at the origin, (1,1,1) sums to 0.75 and is inside. (2,0,0)
        /// sums to exactly 1, so it is neither inside nor outside.
        /// </summary>
        public bool IsPointInMask(double x, double y, double z)
        {
            return (x - m_dCenterX) * (x - m_dCenterX) / m_dsqra +
                    (y - m_dCenterY) * (y - m_dCenterY) / m_dsqrb +
                    (z - m_dCenterZ) * (z - m_dCenterZ) / m_dsqrc < 1;
        }

        public bool IsPointOutsideMask(double x, double y, double z)
        {
            return (x - m_dCenterX) * (x - m_dCenterX) / m_dsqra +
                    (y - m_dCenterY) * (y - m_dCenterY) / m_dsqrb +
                    (z - m_dCenterZ) * (z - m_dCenterZ) / m_dsqrc > 1;
        }

        public bool IsPointOnMask(double x, double y, double z)
        {
            double val = (x - m_dCenterX) * (x - m_dCenterX) / m_dsqra +
                    (y - m_dCenterY) * (y - m_dCenterY) / m_dsqrb +
                    (z - m_dCenterZ) * (z - m_dCenterZ) / m_dsqrc;
            // True only when the sum equals 1 exactly as a floating-point value, so few points off
            // the axes qualify.
            return !(val > 1) && !(val < 1);

        }
    }

    /// <summary>
    /// All int-returning methods give -1 for invalid input or a failed output image, and 0 otherwise.
    /// </summary>
    public interface IPostReconProcess
    {
        /// <summary>
        /// dScaleCenter holds x, y and slice in voxel units. PostProcess treats a factor within
        /// about 0.1% of 1 as a plain copy.
        /// </summary>
        int doScalingNN(NovelInstance inst, double dScaleFactor, double[] dScaleCenter, ref NovelInstance scaledInst, ushort nBackgroundVal = 0);
        int doScalingLinear(NovelInstance inst, double dScaleFactor, double[] dScaleCenter, ref NovelInstance scaledInst, ushort nBackgroundVal = 0);
        int doThresholding(NovelInstance inst, double dThresholdValInPercent,
           ref NovelInstance thresholdedInst, ushort usBackgroundVal = 0);
        /// <summary>
        /// nEnergyWindowIdx is 1-based and checked against the instance's energy window count.
        /// bKeepInternal picks whether voxels inside or outside the ellipsoid survive.
        /// </summary>
        int doMaskingAndCentering(NovelInstance inst, MaskingEllipsoid param, bool bCentering,
            bool bKeepInternal, ref NovelInstance maskedInst, int nEnergyWindowIdx = 1, ushort usBackgroundVal = 0);
        /// <summary>
        /// Filled by doCardiacReorientation_internal with one entry per processed time slot, using
        /// null for a slot whose run returned an error code.
        /// </summary>
        List<CardiacReorientationInfo> getCardiacReorientationInfos();
        bool doCardiacReorientation_internal(NovelInstance inst, float[] rawCompanion);
        void doRegionExtraction(NovelInstance inst);
    }
}
