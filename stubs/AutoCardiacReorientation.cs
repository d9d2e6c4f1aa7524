// Stand-in for the maker's automatic cardiac reorientation algorithm, a separate program that
// can't be had. It reads the parameter file, finds the intensity-weighted centre and the
// principal (long) axis of the volume, writes the result file and, when asked, the volume
// rotated so that this axis lies along z.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace CardiacReorientationAlgorithm
{
    public static class AutoCardiacReorientation
    {
        public const int Done = 0x70320000;
        public const int ParameterFileUnreadable = 0x70320001;
        public const int RawDataUnreadable = 0x70320002;
        public const int ResultFileNotWritten = 0x70320003;
        public const int RotatedImageNotWritten = 0x70320004;

        /// <summary>
        /// Runs on the "Key:=value" parameter file at strParamFilePath and returns one of the
        /// statuses above.
        /// </summary>
        public static int Run(string strParamFilePath)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            int nWidth, nHeight, nSlices, nWriteResultImage;
            long nInputOffset, nOutputOffset;
            double[] dSpacing;
            string strInputPath, strResultPath, strRotatedPath;
            try
            {
                foreach (string strLine in File.ReadAllLines(strParamFilePath))
                {
                    int nIdx = strLine.IndexOf(":=");
                    if (nIdx > 0)
                    {
                        param[strLine.Substring(0, nIdx).Trim()] = strLine.Substring(nIdx + 2).Trim();
                    }
                }
                nWidth = Convert.ToInt32(param["Width"]);
                nHeight = Convert.ToInt32(param["Height"]);
                nSlices = Convert.ToInt32(param["NumberOfSlices"]);
                nInputOffset = Convert.ToInt64(param["InputOffset"]);
                nOutputOffset = Convert.ToInt64(param["OutputOffset"]);
                nWriteResultImage = Convert.ToInt32(param["WriteResultImage"]);
                dSpacing = new double[] { Convert.ToDouble(param["PixelSpaceingAlongX"]),
                    Convert.ToDouble(param["PixelSpaceingAlongY"]), Convert.ToDouble(param["PixelSpaceingAlongZ"]) };
                strInputPath = param["InputRawDataPathFileName"];
                strResultPath = param["OutputParameterPathFileName"];
                strRotatedPath = param["RotatedDataPathFileName"];
            }
            catch (Exception)
            {
                return ParameterFileUnreadable;
            }

            double[] data = new double[nWidth * nHeight * nSlices];
            try
            {
                using (FileStream fs = File.OpenRead(strInputPath))
                {
                    fs.Seek(nInputOffset, SeekOrigin.Begin);
                    fs.ReadExactly(MemoryMarshal.AsBytes(data.AsSpan()));
                }
            }
            catch (Exception)
            {
                return RawDataUnreadable;
            }

            void forEachVoxel(Action<int, int, int, int> body)
            {
                for (int k = 0, n = 0; k < nSlices; ++k)
                {
                    for (int j = 0; j < nHeight; ++j)
                    {
                        for (int i = 0; i < nWidth; ++i, ++n)
                        {
                            body(i, j, k, n);
                        }
                    }
                }
            }

            // Intensity-weighted centre in voxels (x column, y row, z slice).
            double dSum = 0;
            double[] dCenter = new double[3];
            forEachVoxel((i, j, k, n) =>
            {
                dSum += data[n];
                dCenter[0] += data[n] * i;
                dCenter[1] += data[n] * j;
                dCenter[2] += data[n] * k;
            });
            for (int a = 0; a < 3; ++a)
            {
                dCenter[a] /= dSum;
            }

            // Offset of voxel (i, j, k) from the centre, the spacings applied.
            double[] offset(int i, int j, int k)
            {
                return new double[] { (i - dCenter[0]) * dSpacing[0], (j - dCenter[1]) * dSpacing[1], (k - dCenter[2]) * dSpacing[2] };
            }

            // Intensity-weighted covariance about the centre.
            double[,] dCovariance = new double[3, 3];
            forEachVoxel((i, j, k, n) =>
            {
                double[] d = offset(i, j, k);
                for (int a = 0; a < 3; ++a)
                {
                    for (int b = 0; b < 3; ++b)
                    {
                        dCovariance[a, b] += data[n] * d[a] * d[b];
                    }
                }
            });

            double[] dAxis = principalAxis(dCovariance);
            double dAlpha = Math.Atan2(dAxis[1], dAxis[0]);
            double dBeta = Math.Acos(Math.Min(1.0, dAxis[2]));
            double ca = Math.Cos(dAlpha), sa = Math.Sin(dAlpha), cb = Math.Cos(dBeta), sb = Math.Sin(dBeta);
            // Turns the axis about z into the x-z plane, then about y onto z.
            double[] dMatrix = { cb * ca, cb * sa, -sb, -sa, ca, 0, sb * ca, sb * sa, cb };

            try
            {
                File.WriteAllLines(strResultPath, new string[]
                {
                    "TranslationRotatedMatrix:=" + string.Join(",", dMatrix),
                    "AlphaAngle:=" + dAlpha * 180 / Math.PI,
                    "BeltaAngle:=" + dBeta * 180 / Math.PI,
                    "GeneralEllipsoidCenter:=" + string.Join(",", dCenter)
                });
            }
            catch (Exception)
            {
                return ResultFileNotWritten;
            }

            if (1 == nWriteResultImage)
            {
                int[] nSize = { nWidth, nHeight, nSlices };
                double[] rotated = new double[data.Length];
                // Each output voxel reads the source voxel that the transposed matrix maps it to.
                forEachVoxel((i, j, k, n) =>
                {
                    double[] d = offset(i, j, k);
                    int[] nSource = new int[3];
                    for (int a = 0; a < 3; ++a)
                    {
                        nSource[a] = (int)Math.Round((dMatrix[a] * d[0] + dMatrix[3 + a] * d[1] + dMatrix[6 + a] * d[2]) / dSpacing[a] + dCenter[a]);
                        if (nSource[a] < 0 || nSource[a] >= nSize[a])
                        {
                            return;
                        }
                    }
                    rotated[n] = data[nSource[0] + (nSource[1] + nSource[2] * nHeight) * nWidth];
                });
                try
                {
                    using (FileStream fs = new FileStream(strRotatedPath, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        fs.Seek(nOutputOffset, SeekOrigin.Begin);
                        fs.Write(MemoryMarshal.AsBytes(rotated.AsSpan()));
                    }
                }
                catch (Exception)
                {
                    return RotatedImageNotWritten;
                }
            }
            return Done;
        }

        /// <summary>
        /// Unit eigenvector of the largest eigenvalue of the symmetric matrix a, by Jacobi
        /// rotations, turned so that its z component is not negative.
        /// </summary>
        private static double[] principalAxis(double[,] a)
        {
            double[,] v = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int nSweep = 0; nSweep < 10; ++nSweep)
            {
                for (int p = 0; p < 2; ++p)
                {
                    for (int q = p + 1; q < 3; ++q)
                    {
                        double dTheta = 0.5 * Math.Atan2(2 * a[p, q], a[q, q] - a[p, p]);
                        double c = Math.Cos(dTheta), s = Math.Sin(dTheta);
                        for (int k = 0; k < 3; ++k)
                        {
                            (a[k, p], a[k, q]) = (c * a[k, p] - s * a[k, q], s * a[k, p] + c * a[k, q]);
                            (v[k, p], v[k, q]) = (c * v[k, p] - s * v[k, q], s * v[k, p] + c * v[k, q]);
                        }
                        for (int k = 0; k < 3; ++k)
                        {
                            (a[p, k], a[q, k]) = (c * a[p, k] - s * a[q, k], s * a[p, k] + c * a[q, k]);
                        }
                    }
                }
            }
            int nMax = a[0, 0] >= a[1, 1] && a[0, 0] >= a[2, 2] ? 0 : a[1, 1] >= a[2, 2] ? 1 : 2;
            double dSign = v[2, nMax] < 0 ? -1 : 1;
            return new double[] { dSign * v[0, nMax], dSign * v[1, nMax], dSign * v[2, nMax] };
        }
    }
}
