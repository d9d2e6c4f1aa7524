/*
 * Checks the cardiac reorientation path as a whole and in its parts. The first test builds two
 * long ellipsoids with known centres and axes and interleaves them as two time slots. It then runs
 * doCardiacReorientation_internal and expects one result per slot, within a voxel of each centre
 * and three degrees of each angle. The other tests check how vendor names map to IDs, how a result
 * file is parsed (comments are cut off, and a field with the wrong count of values keeps its
 * default) and how the parameter file is written from its template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dicom;
using NovelImageObjectNS;

namespace PostReconProcess.Tests
{
    public class CardiacReorientationTests
    {
        [Fact]
        public void doCardiacReorientation_findsCentreAndAxisOfEachTimeSlot()
        {
            const int N = 32;
            // Centres are (x, y, z) in voxels, one per time slot. Angles are alpha then beta in
            // degrees: alpha is measured in the x-y plane from x, and beta is measured from z.
            double[][] dCenters = { new double[] { 15, 17, 14 }, new double[] { 17, 14, 16 } };
            double[][] dAngles = { new double[] { 30, 40 }, new double[] { -120, 25 } };
            // Slices interleaved by time slot: frame 2 * slice + slot.
            NovelInstance inst = Volumes.make(N, N, 2 * N, (i, j, f) =>
            {
                // Frame f holds slot f % 2 at slice f / 2, so each slot sees a volume of 32
                // slices.
                double[] c = dCenters[f % 2];
                double a = dAngles[f % 2][0] * Math.PI / 180, b = dAngles[f % 2][1] * Math.PI / 180;
                double[] d = { i - c[0], j - c[1], f / 2 - c[2] };
                // This is the offset projected onto the unit axis (sin b cos a, sin b sin a, cos
                // b). AutoCardiacReorientation.Run gets alpha as atan2(y, x) and beta as acos(z)
                // of a principal axis whose z it keeps non-negative. So beta must lie between 0
                // and 90, while alpha may be negative, as -120 is.
                double dAlong = d[0] * Math.Sin(b) * Math.Cos(a) + d[1] * Math.Sin(b) * Math.Sin(a) + d[2] * Math.Cos(b);
                double dAcross = d[0] * d[0] + d[1] * d[1] + d[2] * d[2] - dAlong * dAlong;
                // A voxel is inside when along² / 10² + across² / 4² < 1. That is an ellipsoid 10
                // long on the axis and 4 across, so its long axis is the principal axis. Inside
                // voxels hold 100.
                return (ushort)(dAlong * dAlong / 100 + dAcross / 16 < 1 ? 100 : 0);
            });
            // Two time slots are why two results are expected, and they match the interleaving
            // above.
            inst.nmMultiframeModule.NumberOfTimeSlots = 2;
            inst.DcmFileObj.GetDataset().Set(DicomTag.Manufacturer, "SIEMENS");
            inst.DcmFileObj.GetDataset().Set(DicomTag.SliceThickness, "1.0");
            // The raw companion is the same volume converted to floats.
            float[] rawCompanion = Array.ConvertAll(inst.GetPixelData<ushort>(), v => (float)v);

            PostProcess process = new PostProcess();
            Assert.True(process.doCardiacReorientation_internal(inst, rawCompanion));
            List<CardiacReorientationInfo> infos = process.getCardiacReorientationInfos();
            Assert.Equal(2, infos.Count);
            for (int t = 0; t < 2; ++t)
            {
                for (int a = 0; a < 3; ++a)
                {
                    // Each centre coordinate may miss by one voxel and each angle by three
                    // degrees.
                    Assert.InRange(infos[t].EllipsoidCenter[a], dCenters[t][a] - 1, dCenters[t][a] + 1);
                }
                Assert.InRange(infos[t].Alpha, dAngles[t][0] - 3, dAngles[t][0] + 3);
                Assert.InRange(infos[t].Beta, dAngles[t][1] - 3, dAngles[t][1] + 3);
            }
        }

        [Fact]
        public void getManufacturerID_mapsVendorsTestsGELastAndThrowsOnUnknown()
        {
            // The test expects mixed-case "Siemens" to match, and a name holding both GE and
            // Philips to map to Philips, because GE is tested last. An unknown vendor must throw
            // exactly Exception, since Assert.Throws rejects subclasses.
            Assert.Equal(2, AutoCardiacReorientationParams.getManufacturerID("Siemens"));
            Assert.Equal(3, AutoCardiacReorientationParams.getManufacturerID("PHILIPS"));
            Assert.Equal(4, AutoCardiacReorientationParams.getManufacturerID("Novel Medical Parallel Hole"));
            Assert.Equal(5, AutoCardiacReorientationParams.getManufacturerID("Novel Medical MPH"));
            Assert.Equal(1, AutoCardiacReorientationParams.getManufacturerID("GE MEDICAL SYSTEMS"));
            Assert.Equal(3, AutoCardiacReorientationParams.getManufacturerID("GE and Philips"));
            Assert.Throws<Exception>(() => AutoCardiacReorientationParams.getManufacturerID("Acme"));
        }

        [Fact]
        public void resultFile_dropsCommentsAndKeepsDefaultsForWrongCounts()
        {
            // Only the two angle lines are valid here. The comment line and the text after # are
            // dropped, and a matrix of 8 values or a centre of 4 values leaves the defaults in
            // place: identity and zero.
            string strPath = Path.GetTempFileName();
            File.WriteAllLines(strPath, new string[]
            {
                "# result",
                "AlphaAngle:=12.5 # degrees",
                "BeltaAngle:=7",
                "TranslationRotatedMatrix:=1,2,3,4,5,6,7,8",
                "GeneralEllipsoidCenter:=1,2,3,4"
            });
            CardiacReorientationInfo info = new AutoCardiacReorientationResults(strPath).CardiacReorientationInfo_;
            Assert.Equal(12.5, info.Alpha);
            Assert.Equal(7, info.Beta);
            Assert.Equal(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, info.RotationMatrix);
            Assert.Equal(new double[] { 0, 0, 0 }, info.EllipsoidCenter);

            // Cutting at # leaves exactly 9 matrix values, so this time both fields are taken.
            File.WriteAllLines(strPath, new string[]
            {
                "TranslationRotatedMatrix:=1,2,3,4,5,6,7,8,9 #,10",
                "GeneralEllipsoidCenter:=1,2,3"
            });
            info = new AutoCardiacReorientationResults(strPath).CardiacReorientationInfo_;
            Assert.Equal(new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, info.RotationMatrix);
            Assert.Equal(new double[] { 1, 2, 3 }, info.EllipsoidCenter);
        }

        [Fact]
        public void parameterFile_replacesEachKeyLineAndCopiesOtherLines()
        {
            AutoCardiacReorientationParams param = new AutoCardiacReorientationParams
            {
                strInputRawDataPathFileName = "in.raw", nInputOffset = 8, nWidth = 64, nHeight = 48, nNumberOfSlices = 32,
                dPixelSpaceingAlongX = 2, dPixelSpaceingAlongY = 3, dPixelSpaceingAlongZ = 4.5, nManufacturerID = 2,
                strOutputParameterPathFileName = "out.par", nWriteResultImage = 1, nOutputOffset = 16, strRotatedDataPathFileName = "out.img"
            };
            string strPath = Path.GetTempFileName();

            // The first written line must equal the first template line, read from Templates
            // beside the test binary. Each later line is one key in a fixed order. Doubles are
            // written with nine decimals, formatted in the current culture, as the expected
            // strings are too.
            Assert.True(AutoCardiacReorientationParams_InputFile.SaveCardiacReorientation_InputFile(strPath, param));
            string[] lines = File.ReadAllLines(strPath);
            Assert.Equal(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Templates", "AutoCardiacReorientation.par"))[0], lines[0]);
            Assert.Equal(new string[]
            {
                "InputRawDataPathFileName:=in.raw", "InputOffset:=8", "Width:=64", "Height:=48", "NumberOfSlices:=32",
                $"PixelSpaceingAlongX:={2.0:F9}", $"PixelSpaceingAlongY:={3.0:F9}", $"PixelSpaceingAlongZ:={4.5:F9}", "ManufacturerID:=2",
                "OutputParameterPathFileName:=out.par", "WriteResultImage:=1", "OutputOffset:=16", "RotatedDataPathFileName:=out.img"
            }, lines[1..]);
        }
    }
}
