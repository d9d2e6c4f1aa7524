/*
 * Runs each PostProcess job on small made-up volumes from Volumes.make. Their values encode
 * position (for example 10 x + 1), so one voxel shows where a resampled value was read from. The
 * tests fix the mapping used when scaling about a centre and the background value for reads
 * outside the volume. They also cover the fraction-of-maximum threshold, the inside/outside and
 * centring options of masking, and the energy-window range check. The rest check the -1 result for
 * a null instance, the plain copy for factors near one, and the two raw files that region
 * extraction writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NovelImageObjectNS;

namespace PostReconProcess.Tests
{
    public class PostProcessTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so every test gets its own
        /// PostProcess.
        /// </summary>
        private readonly PostProcess m_process = new PostProcess();

        [Fact]
        public void doScalingNN_readsNearestSourceVoxelAndBackgroundOutside()
        {
            // A voxel read from source x holds 10 x + 1, so a value of 91 means x 9.
            NovelInstance inst = Volumes.make(16, 16, 4, (i, j, k) => (ushort)(10 * i + 1));
            NovelInstance scaled = null;

            Assert.Equal(0, m_process.doScalingNN(inst, 2, new double[] { 8, 8, 2 }, ref scaled));
            // Output x 10 reads source x 9, output x 12 reads 10.
            Assert.Equal(91, scaled.GetPixelData<ushort>()[Volumes.index(scaled, 10, 8, 2)]);
            // Output x maps back to source (x - 8) / 2 + 8, so output 12 reads source 10, which
            // holds 101.
            Assert.Equal(101, scaled.GetPixelData<ushort>()[Volumes.index(scaled, 12, 8, 2)]);

            // With factor 0.5 and background 7, output x 0 maps to (0 - 8) / 0.5 + 8 = -8, which
            // is outside the volume, so it takes 7. Output x 10 maps to 12, which holds 121.
            Assert.Equal(0, m_process.doScalingNN(inst, 0.5, new double[] { 8, 8, 2 }, ref scaled, 7));
            Assert.Equal(7, scaled.GetPixelData<ushort>()[Volumes.index(scaled, 0, 8, 2)]);
            Assert.Equal(121, scaled.GetPixelData<ushort>()[Volumes.index(scaled, 10, 8, 2)]);

            // A call that throws still releases the lock, so a call from another thread runs.
            Assert.Throws<NullReferenceException>(() => m_process.doScalingNN(inst, 2, null, ref scaled));
            // A lock left taken would block this call, and Wait would then return false after ten
            // seconds.
            Assert.True(Task.Run(() => m_process.doScalingNN(inst, 2, new double[] { 8, 8, 2 }, ref scaled)).Wait(10000));
        }

        [Fact]
        public void doScalingLinear_blendsNeighboursInXAndY()
        {
            // 10 x + 200 y is linear in both axes, so interpolating in x and y gives it back
            // exactly up to the cast. It does not vary with z, and its largest value, 3150, fits
            // in a ushort.
            NovelInstance inst = Volumes.make(16, 16, 3, (i, j, k) => (ushort)(10 * i + 200 * j));
            NovelInstance scaled = null;

            Assert.Equal(0, m_process.doScalingLinear(inst, 4, new double[] { 8, 8, 1 }, ref scaled));
            ushort[] data = scaled.GetPixelData<ushort>();
            for (int j = 4; j <= 12; ++j)
            {
                for (int i = 4; i <= 12; ++i)
                {
                    // For example, i = 5 and j = 6 give source (7.25, 7.5), and 72.5 + 1500 =
                    // 1572.5, which the cast truncates to 1572.
                    double dX = (i - 8) / 4.0 + 8;
                    double dY = (j - 8) / 4.0 + 8;
                    Assert.Equal((ushort)(10 * dX + 200 * dY), data[Volumes.index(scaled, i, j, 2)]);
                }
            }
        }

        [Fact]
        public void doThresholding_clearsVoxelsBelowFractionOfMaximum()
        {
            // Values run from 0 to 900 in steps of 100, and half the maximum is 450. So 0 to 400
            // become the background 1 (0 included), while 500 to 900 stay as they are.
            NovelInstance inst = Volumes.make(10, 1, 1, (i, j, k) => (ushort)(100 * i));
            NovelInstance thresholded = null;

            Assert.Equal(0, m_process.doThresholding(inst, 0.5, ref thresholded, 1));
            Assert.Equal(new ushort[] { 1, 1, 1, 1, 1, 500, 600, 700, 800, 900 }, thresholded.GetPixelData<ushort>());
        }

        [Fact]
        public void doMaskingAndCentering_keepInsideAndKeepOutsideSplitTheVolume()
        {
            NovelInstance inst = Volumes.make(16, 16, 8, (i, j, k) => 100);
            MaskingEllipsoid ellipsoid = new MaskingEllipsoid(5, 3, 2, 7, 8, 4);
            NovelInstance inside = null, outside = null;

            // Centring is off here. The fourth argument picks which side is kept: true keeps the
            // inside, false the outside.
            Assert.Equal(0, m_process.doMaskingAndCentering(inst, ellipsoid, false, true, ref inside));
            Assert.Equal(0, m_process.doMaskingAndCentering(inst, ellipsoid, false, false, ref outside));
            ushort[] insideData = inside.GetPixelData<ushort>();
            ushort[] outsideData = outside.GetPixelData<ushort>();
            for (int n = 0; n < insideData.Length; ++n)
            {
                int i = n % 16, j = n / 16 % 16, k = n / 256;
                Assert.Equal(ellipsoid.IsPointInMask(i, j, k) ? 100 : 0, insideData[n]);
                Assert.Equal(ellipsoid.IsPointOutsideMask(i, j, k) ? 100 : 0, outsideData[n]);
            }
            // Both results must hold some voxels, so neither per-voxel check can pass on an empty
            // volume.
            Assert.Contains(insideData, v => v == 100);
            Assert.Contains(outsideData, v => v == 100);
        }

        [Fact]
        public void doMaskingAndCentering_movesEllipsoidCentreToVolumeCentre()
        {
            MaskingEllipsoid ellipsoid = new MaskingEllipsoid(3, 2, 1.5, 4, 5, 2);
            // Voxels are nonzero only inside the ellipsoid and hold 1000 + x, so a moved voxel
            // still shows its source x.
            NovelInstance inst = Volumes.make(16, 16, 8, (i, j, k) => (ushort)(ellipsoid.IsPointInMask(i, j, k) ? 1000 + i : 0));
            NovelInstance masked = null;

            Assert.Equal(0, m_process.doMaskingAndCentering(inst, ellipsoid, true, true, ref masked));
            ushort[] data = masked.GetPixelData<ushort>();
            // Centring on (8, 8, 4) in a 16 x 16 x 8 volume shifts by (+4, +3, +2). Source (4, 5,
            // 2), holding 1004, lands here, and source (6, 5, 2), holding 1006, lands at (10, 8,
            // 4).
            Assert.Equal(1004, data[Volumes.index(masked, 8, 8, 4)]);
            Assert.Equal(1006, data[Volumes.index(masked, 10, 8, 4)]);
            // The old centre now takes source (0, 2, 0), and it is expected to hold 0.
            Assert.Equal(0, data[Volumes.index(masked, 4, 5, 2)]);
            // Equal counts of nonzero voxels show that the shift lost no voxel over the edge.
            Assert.Equal(inst.GetPixelData<ushort>().Count(v => v > 0), data.Count(v => v > 0));
        }

        [Fact]
        public void doMaskingAndCentering_rejectsEnergyWindowOutOfRange()
        {
            // The volume has one energy window, the default of its multiframe module. The last
            // argument picks a window counted from 1, so 0 and 2 give -1 and leave masked null,
            // while 2 is accepted once two windows exist.
            NovelInstance inst = Volumes.make(4, 4, 2, (i, j, k) => 1);
            NovelInstance masked = null;
            MaskingEllipsoid ellipsoid = new MaskingEllipsoid(2, 2, 1);

            Assert.Equal(-1, m_process.doMaskingAndCentering(inst, ellipsoid, false, true, ref masked, 0));
            Assert.Equal(-1, m_process.doMaskingAndCentering(inst, ellipsoid, false, true, ref masked, 2));
            Assert.Null(masked);
            inst.nmMultiframeModule.NumberOfEnergyWindows = 2;
            Assert.Equal(0, m_process.doMaskingAndCentering(inst, ellipsoid, false, true, ref masked, 2));
        }

        [Fact]
        public void everyJob_rejectsNullInstance()
        {
            NovelInstance result = null;
            double[] dCenter = { 0, 0, 0 };

            // Each job returns -1 (false for the internal cardiac call) and leaves result null.
            Assert.Equal(-1, m_process.doScalingNN(null, 2, dCenter, ref result));
            Assert.Equal(-1, m_process.doScalingLinear(null, 2, dCenter, ref result));
            Assert.Equal(-1, m_process.doThresholding(null, 0.5, ref result));
            Assert.Equal(-1, m_process.doMaskingAndCentering(null, new MaskingEllipsoid(1, 1, 1), false, true, ref result));
            Assert.False(m_process.doCardiacReorientation_internal(null, new float[0]));
            Assert.Null(result);
        }

        [Fact]
        public void scaling_copiesDataForFactorWithinOneTenthPercentOfOne()
        {
            // Each voxel holds 10 x, so even a half-voxel shift would change the values.
            NovelInstance inst = Volumes.make(16, 4, 2, (i, j, k) => (ushort)(10 * i));
            NovelInstance nearest = null, linear = null;
            // About this far centre a resampling would shift x by five voxels.
            double[] dCenter = { -10000, 0, 0 };

            // 1.0005 and 1 / 1.0005 both lie within 0.1% of 1, so both jobs are expected to copy
            // the data unchanged instead of resampling it.
            m_process.doScalingNN(inst, 1.0005, dCenter, ref nearest);
            m_process.doScalingLinear(inst, 1 / 1.0005, dCenter, ref linear);
            Assert.Equal(inst.GetPixelData<ushort>(), nearest.GetPixelData<ushort>());
            Assert.Equal(inst.GetPixelData<ushort>(), linear.GetPixelData<ushort>());
        }

        [Fact]
        public void doRegionExtraction_writesMiddleRowsAndFirstFrame()
        {
            // Each voxel holds x + 8 y + 64 z, so the files show which voxels they hold.
            NovelInstance inst = Volumes.make(8, 8, 2, (i, j, k) => (ushort)(i + 8 * j + 64 * k));

            m_process.doRegionExtraction(inst);
            byte[] extracted = File.ReadAllBytes("./extracted.raw");
            byte[] original = File.ReadAllBytes("./original.raw");
            // extracted.raw must hold values 16 to 47: rows 2 to 5 of the first frame, the middle
            // half of its 8 rows, 32 values or 64 bytes. original.raw holds values 0 to 63, the
            // first frame only, 128 bytes.
            Assert.Equal(Enumerable.Range(16, 32).Select(v => (ushort)v), Enumerable.Range(0, 32).Select(n => BitConverter.ToUInt16(extracted, 2 * n)));
            Assert.Equal(Enumerable.Range(0, 64).Select(v => (ushort)v), Enumerable.Range(0, 64).Select(n => BitConverter.ToUInt16(original, 2 * n)));
            Assert.Equal(64, extracted.Length);
            Assert.Equal(128, original.Length);
        }
    }
}
