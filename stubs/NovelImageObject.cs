// Stand-in for the maker's image-object library (namespace NovelImageObjectNS): an NM image held
// in memory, all frames one after another, Width x Height pixels each.
using System;
using System.Collections.Generic;
using DicomFileAPI;
using NovelDicomInfo;

namespace NovelImageObjectNS
{
    public class NovelFrame
    {
        private readonly Array m_pixels;

        public NovelFrame(Array pixels)
        {
            m_pixels = pixels;
        }

        public T[] GetPixelData<T>()
        {
            return (T[])m_pixels;
        }
    }

    public class NovelInstance
    {
        private Array m_pixels;
        private ushort m_nBitsAllocated;
        private ushort m_nBitsStored;
        private bool m_bSigned;

        /// <summary>
        /// strName names the instance; nothing reads it.
        /// </summary>
        public NovelInstance(string strName, DcmFile dcmFile)
        {
            DcmFileObj = dcmFile;
        }

        public DcmFile DcmFileObj { get; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public NMMultiframeModule nmMultiframeModule { get; } = new NMMultiframeModule();
        public ImagePixelModule imagePixelModule { get; } = new ImagePixelModule();
        /// <summary>
        /// Row spacing, then column spacing.
        /// </summary>
        public double[] PixelSpacing { get; set; } = new double[] { 1, 1 };

        public bool CreateImage<T>(int nWidth, int nHeight, ushort nBitsAllocated, ushort nBitsStored, ushort nHighBit, bool bSigned, T[] data)
        {
            Width = nWidth;
            Height = nHeight;
            m_nBitsAllocated = nBitsAllocated;
            m_nBitsStored = nBitsStored;
            imagePixelModule.HighBit = nHighBit;
            m_bSigned = bSigned;
            m_pixels = data;
            return true;
        }

        public T[] GetPixelData<T>()
        {
            return (T[])m_pixels;
        }

        public int GetFrameCount()
        {
            return m_pixels.Length / (Width * Height);
        }

        public ushort GetBitsAllocated()
        {
            return m_nBitsAllocated;
        }

        public ushort GetBitsStored()
        {
            return m_nBitsStored;
        }

        public bool IsSigned()
        {
            return m_bSigned;
        }

        /// <summary>
        /// Frame nFrameIndex, counted from 1.
        /// </summary>
        public List<NovelFrame> GetFrame_NM(int nFrameIndex)
        {
            int nFrameSize = Width * Height;
            Array frame = Array.CreateInstance(m_pixels.GetType().GetElementType(), nFrameSize);
            Array.Copy(m_pixels, (nFrameIndex - 1) * nFrameSize, frame, 0, nFrameSize);
            return new List<NovelFrame> { new NovelFrame(frame) };
        }
    }
}
