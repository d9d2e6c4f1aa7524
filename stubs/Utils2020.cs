// Stand-in for the maker's utility library (namespace Utils2020): array conversions and image
// reads that the library calls.
using System;
using System.Runtime.InteropServices;
using Dicom;
using NovelImageObjectNS;

namespace Utils2020
{
    public static class utils
    {
        public static byte[] GetBytes<T>(T[] data) where T : struct
        {
            return MemoryMarshal.AsBytes(data.AsSpan()).ToArray();
        }

        public static double[] floats2doubles(float[] data)
        {
            return Array.ConvertAll(data, f => (double)f);
        }

        public static double getSliceThickness(NovelInstance inst)
        {
            return inst.DcmFileObj.GetDataset().Get<double>(DicomTag.SliceThickness);
        }

        /// <summary>
        /// Rows nStartRowInEcatForParaHole up to, not including, nEndRowInEcatForParaHole of frame
        /// nFrameIndex, counted from 1.
        /// </summary>
        public static ushort[] getPixelData4ParaHoleRecon(NovelInstance inst, int nFrameIndex, int nStartRowInEcatForParaHole, int nEndRowInEcatForParaHole)
        {
            int nOffset = ((nFrameIndex - 1) * inst.Height + nStartRowInEcatForParaHole) * inst.Width;
            int nCount = (nEndRowInEcatForParaHole - nStartRowInEcatForParaHole) * inst.Width;
            return new ArraySegment<ushort>(inst.GetPixelData<ushort>(), nOffset, nCount).ToArray();
        }
    }
}
