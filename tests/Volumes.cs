/*
 * Builds a test volume of 16-bit values by sampling a function at each column, row and slice, and
 * turns those coordinates into the flat position in that data, with column fastest, then row, then
 * slice.
 */
using System;
using DicomFileAPI;
using NovelImageObjectNS;

namespace PostReconProcess.Tests
{
    internal static class Volumes
    {
        public static int index(NovelInstance inst, int i, int j, int k)
        {
            // For width 4 and height 3, (1, 2, 1) gives 1 + (2 + 1*3)*4 = 21.
            return i + (j + k * inst.Height) * inst.Width;
        }

        public static NovelInstance make(int nWidth, int nHeight, int nSlices, Func<int, int, int, ushort> value)
        {
            ushort[] data = new ushort[nWidth * nHeight * nSlices];
            // The counter n advances in the same column-fastest order that index computes.
            for (int k = 0, n = 0; k < nSlices; ++k)
            {
                for (int j = 0; j < nHeight; ++j)
                {
                    for (int i = 0; i < nWidth; ++i, ++n)
                    {
                        data[n] = value(i, j, k);
                    }
                }
            }
            NovelInstance inst = new NovelInstance("test", new DcmFile());
            inst.CreateImage(nWidth, nHeight, 16, 16, 15, false, data);
            return inst;
        }
    }
}
