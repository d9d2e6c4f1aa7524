/*
 * Implements IPostReconProcess on unsigned 16-bit voxel volumes stored x fastest, then y, then
 * frame. Scaling, thresholding and masking each hold the shared static mutex for their whole
 * computation, write into a new array, and wrap it in a fresh NovelInstance with the source's
 * width, height and bit layout. Cardiac reorientation splits an interleaved float companion volume
 * into one block per time slot and runs the external algorithm on each block through temporary
 * files. It stores the parsed results in m_infos, which getCardiacReorientationInfos returns
 * afterwards.
 */
using System;
using System.Threading;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using NovelDicomInfo;
using NovelImageObjectNS;
using DicomFileAPI;
using Dicom;
using NovelPathHelper;
using Utils2020;
using CardiacReorientationAlgorithm;

namespace PostReconProcess
{
    public class PostProcess : IPostReconProcess
    {
        /// <summary>
        /// Static, so one lock serialises these image operations across every PostProcess object,
        /// and each holder releases it in a finally block. The cardiac and region methods don't
        /// take it.
        /// </summary>
        protected static Mutex m_mtxAtomicOP = new Mutex();

        /// <summary>
        /// Nearest-neighbour scaling about dScaleCenter (x, y, z in voxels); samples outside the
        /// volume become nBackgroundVal. Returns -1 when inst is null or the output image can't be
        /// created, otherwise 0.
        /// </summary>
        public int doScalingNN(NovelInstance inst, double dScaleFactor, double[] dScaleCenter, ref NovelInstance scaledInst, ushort nBackgroundVal = 0)
        {
            if (null == inst)
            {
                return -1;
            }

            m_mtxAtomicOP.WaitOne();
            try
            {
                ushort[] originalData = inst.GetPixelData<ushort>();
                ushort[] outputData = new ushort[originalData.Length];

                int nWidth = inst.Width;
                int nHeight = inst.Height;
                int nNumSlices = inst.GetFrameCount();
                // Each output voxel is mapped back into the source as (i - c) / s + c. With s = 2
                // and c = 32, output x = 40 reads source x = 36, which magnifies the image about
                // the centre.
                double dInverseScaleFactor = 1.0 / dScaleFactor;
                // Factors between about 0.999 and 1.001 skip resampling and copy the data; for
                // example, 1.0005 yields an unchanged copy.
                if (dInverseScaleFactor > 1.001 || dScaleFactor > 1.001)
                {
                    for (int k = 0; k < nNumSlices; ++k)
                    {
                        for (int j = 0; j < nHeight; ++j )
                        {
                            for (int i = 0; i < nWidth; ++i)
                            {
                                //nearest-neighbor interpolation
                                int XOnOriginal = (int)Math.Round((i - dScaleCenter[0]) * dInverseScaleFactor + dScaleCenter[0]);
                                int YOnOriginal = (int)Math.Round((j - dScaleCenter[1]) * dInverseScaleFactor + dScaleCenter[1]);
                                int ZOnOriginal = (int)Math.Round((k - dScaleCenter[2]) * dInverseScaleFactor + dScaleCenter[2]);

                                // Math.Round defaults to half-to-even, so 36.5 reads x = 36 and
                                // 37.5 reads 38. A source position outside the volume gets the
                                // background value.
                                if (ZOnOriginal >= 0 && ZOnOriginal < nNumSlices &&
                                    YOnOriginal >= 0 && YOnOriginal < nHeight &&
                                    XOnOriginal >= 0 && XOnOriginal < nWidth)
                                {
                                    // Both arrays use the index x + y·W + z·W·H, since the output
                                    // has the source's shape.
                                    outputData[i + j * nWidth + k * nWidth * nHeight] = originalData[XOnOriginal + YOnOriginal * nWidth+ ZOnOriginal * nWidth * nHeight];
                                }
                                else
                                {
                                    outputData[i + j * nWidth + k * nWidth * nHeight] = nBackgroundVal;
                                }
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < outputData.Length; ++i)
                    {
                        outputData[i] = originalData[i];
                    }
                }

                // The new instance is named with a round-trip timestamp. It is assigned to the ref
                // argument before CreateImage runs, so the caller receives it even when the method
                // returns -1.
                scaledInst = new NovelInstance($"{DateTime.Now:O}", null);                       
                bool rslt = scaledInst.CreateImage<ushort>(
                    inst.Width, inst.Height, inst.GetBitsAllocated(),
                    inst.GetBitsStored(), Convert.ToUInt16(inst.imagePixelModule.HighBit), inst.IsSigned(), outputData);
                return rslt ? 0 : -1;
            }
            finally
            {
                m_mtxAtomicOP.ReleaseMutex();
            }
        }

        public int doScalingLinear(NovelInstance inst, double dScaleFactor, double[] dScaleCenter, ref NovelInstance scaledInst, ushort nBackgroundVal = 0)
        {
            if (null == inst || null == dScaleCenter)
            {
                return -1;
            }

            m_mtxAtomicOP.WaitOne();
            try
            {
                ushort[] originalData = inst.GetPixelData<ushort>();
                ushort[] outputData = new ushort[originalData.Length];

                int nWidth = inst.Width;
                int nHeight = inst.Height;
                int nNumSlices = inst.GetFrameCount();
                double dInverseScaleFactor = 1.0 / dScaleFactor;
                if (dInverseScaleFactor > 1.001 || dScaleFactor > 1.001)
                {
                    for (int k = 0; k < nNumSlices; ++k)
                    {
                        for (int j = 0; j < nHeight; ++j)
                        {
                            for (int i = 0; i < nWidth; ++i)
                            {
                                //linear interpolation
                                double XOnOriginal = (i - dScaleCenter[0]) * dInverseScaleFactor + dScaleCenter[0];
                                double YOnOriginal = (j - dScaleCenter[1]) * dInverseScaleFactor + dScaleCenter[1];
                                double ZOnOriginal = (k - dScaleCenter[2]) * dInverseScaleFactor + dScaleCenter[2];

                                // Floor and ceiling bracket each coordinate. On an exact integer
                                // they are equal, and all eight samples are the same voxel.
                                double XOnOrgCeil = Math.Ceiling(XOnOriginal);
                                double YOnOrgCeil = Math.Ceiling(YOnOriginal);
                                double ZOnOrgCeil = Math.Ceiling(ZOnOriginal);

                                double XOnOrgFloor = Math.Floor(XOnOriginal);
                                double YOnOrgFloor = Math.Floor(YOnOriginal);
                                double ZOnOrgFloor = Math.Floor(ZOnOriginal);

                                // Both bracketing voxels must lie inside the volume, so a
                                // coordinate of 63.5 in a 64-wide volume gives the background
                                // value even though voxel 63 exists.
                                if (ZOnOrgFloor >= 0 && ZOnOrgCeil < nNumSlices &&
                                    YOnOrgFloor >= 0 && YOnOrgCeil < nHeight &&
                                    XOnOrgFloor >= 0 && XOnOrgCeil < nWidth)
                                {
                                    //interpolation
                                    double pixelO000 = originalData[(int)(XOnOrgFloor + YOnOrgFloor * nWidth + ZOnOrgCeil * nWidth * nHeight)];
                                    double pixelO010 = originalData[(int)(XOnOrgFloor + YOnOrgCeil * nWidth + ZOnOrgCeil * nWidth * nHeight)];
                                    double pixelO100 = originalData[(int)(XOnOrgCeil + YOnOrgFloor * nWidth + ZOnOrgCeil * nWidth * nHeight)];
                                    double pixelO110 = originalData[(int)(XOnOrgCeil + YOnOrgCeil * nWidth + ZOnOrgCeil * nWidth * nHeight)];

                                    // The N samples come from the floor slice and the O samples
                                    // above from the ceiling slice. In each name the first digit
                                    // is the x corner and the second the y corner, with 0 for
                                    // floor and 1 for ceiling.
                                    double pixelN000 = originalData[(int)(XOnOrgFloor + YOnOrgFloor * nWidth + ZOnOrgFloor * nWidth * nHeight)];
                                    double pixelN010 = originalData[(int)(XOnOrgFloor + YOnOrgCeil * nWidth + ZOnOrgFloor * nWidth * nHeight)];
                                    double pixelN100 = originalData[(int)(XOnOrgCeil + YOnOrgFloor * nWidth + ZOnOrgFloor * nWidth * nHeight)];
                                    double pixelN110 = originalData[(int)(XOnOrgCeil + YOnOrgCeil * nWidth + ZOnOrgFloor * nWidth * nHeight)];

                                    // alpha and beta weight the floor corners in x and y, and
                                    // gamma weights the ceiling slice. For example, x = 36.25
                                    // gives alpha 0.75 for column 36 and 0.25 for column 37.
                                    double alpha = 1 - (XOnOriginal-XOnOrgFloor);
                                    double beta = 1 - (YOnOriginal-YOnOrgFloor);
                                    double gamma = ZOnOriginal-ZOnOrgFloor;

                                    // A trilinear blend whose eight weights sum to 1, so the
                                    // result stays within the range of the eight samples.
                                    double value = (pixelO000 * alpha * beta * gamma + pixelO010 * alpha * (1 - beta) * gamma +
                                                   pixelO100 * (1 - alpha) * beta * gamma + pixelO110 * (1 - alpha) * (1 - beta) * gamma +
                                                   pixelN000 * alpha * beta * (1 - gamma) + pixelN010 * alpha * (1 - beta) * (1 - gamma) +
                                                   pixelN100 * (1 - alpha) * beta * (1 - gamma) + pixelN110 * (1 - alpha) * (1 - beta) * (1 - gamma));
                                    // The cast truncates, so 100.9 is stored as 100.
                                    outputData[i + j * nWidth + k * nWidth * nHeight] = (ushort)value;
                                }
                                else
                                {
                                    outputData[i + j * nWidth + k * nWidth * nHeight] = nBackgroundVal;
                                }
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < outputData.Length; ++i)
                    {
                        outputData[i] = originalData[i];
                    }
                }

                // Same ref-assignment rule as the nearest-neighbour path.
                scaledInst = new NovelInstance($"{DateTime.Now:O}", null);                 
                bool rslt = scaledInst.CreateImage<ushort>(
                    inst.Width, inst.Height, inst.GetBitsAllocated(),
                    inst.GetBitsStored(), Convert.ToUInt16(inst.imagePixelModule.HighBit), inst.IsSigned(), outputData);
                return rslt ? 0 : -1;
            }
            finally
            {
                m_mtxAtomicOP.ReleaseMutex();
            }
        }

        /// <summary>
        /// The threshold parameter is used as a plain multiplier of the maximum. With 0.2 and a
        /// maximum of 1000, voxels below 200 become usBackgroundVal and voxels of 200 or more keep
        /// their value; passing 20 would put the cut at 20000.
        /// </summary>
        public int doThresholding(NovelInstance inst, double dThresholdValInPercent,
            ref NovelInstance thresholdedInst, ushort usBackgroundVal = 0)
        {
            if (null == inst)
            {
                return -1;
            }

            m_mtxAtomicOP.WaitOne();
            try
            {
                ushort[] originalData = inst.GetPixelData<ushort>();
                ushort[] thresholdedData = new ushort[originalData.Length];

                {
                    // Max() throws on an empty pixel array.
                    double dThresholdVal = dThresholdValInPercent * originalData.Max();
                    for (int i = 0; i < thresholdedData.Length; ++i)
                    {
                        if (originalData[i] < dThresholdVal)
                        {
                            thresholdedData[i] = usBackgroundVal;
                        }
                        else
                        {
                            thresholdedData[i] = originalData[i];
                        }
                    }
                }

                thresholdedInst = new NovelInstance($"{DateTime.Now:O}", null);

                bool rslt = thresholdedInst.CreateImage<ushort>(
                    inst.Width, inst.Height, inst.GetBitsAllocated(),
                    inst.GetBitsStored(), Convert.ToUInt16(inst.imagePixelModule.HighBit), inst.IsSigned(), thresholdedData);
                return rslt ? 0 : -1;
            }
            finally
            {
                m_mtxAtomicOP.ReleaseMutex();
            }
        }

        public int doMaskingAndCentering(NovelInstance inst, MaskingEllipsoid param, bool bCentering,
            bool bKeepInternal, ref NovelInstance maskedInst, int nEnergyWindowIdx = 1, ushort usBackgroundVal = 0)
        {
            //check condition
            if (null == inst || null == param || nEnergyWindowIdx < 1)
            {
                return -1;
            }

            int nEnergyWindowsNum = inst.nmMultiframeModule.NumberOfEnergyWindows;

            if (nEnergyWindowIdx > nEnergyWindowsNum)
            {
                return -1;
            }

            m_mtxAtomicOP.WaitOne();
            try
            {
                // All frames are masked as one volume, with the frame count as its depth.
                int nFrameNum = inst.GetFrameCount();
                ushort[] originalData = inst.GetPixelData<ushort>();
                ushort[] processedData = new ushort[originalData.Length];

                //Masking
                int XDelta = bCentering ? (int)param.CenterOnAxisX - inst.Width / 2 : 0;
                // With centering, output voxel i reads source voxel i + XDelta, which moves the
                // ellipsoid centre to the volume centre. Width 64 and centre x 40.7 give XDelta =
                // 40 - 32 = 8, so output 32 reads source 40. Without centering all deltas are 0.
                int YDelta = bCentering ? (int)param.CenterOnAxisY - inst.Height / 2 : 0;
                int ZDelta = bCentering ? (int)param.CenterOnAxisZ - nFrameNum / 2 : 0;
                for (int k = 0; k < nFrameNum; ++k)
                {
                    for (int j = 0; j < inst.Height; ++j)
                    {
                        for (int i = 0; i < inst.Width; ++i)
                        {
                            // The mask is tested at source coordinates, so the ellipsoid is given
                            // in original voxel units. A voxel is copied only when its source lies
                            // inside the volume and strictly inside (bKeepInternal) or strictly
                            // outside the ellipsoid. Voxels exactly on the surface get the
                            // background value in both modes.
                            if (bKeepInternal && i + XDelta >= 0 && i + XDelta < inst.Width && j + YDelta >= 0 && j + YDelta < inst.Height &&
                                k + ZDelta >= 0 && k + ZDelta < nFrameNum && param.IsPointInMask(i + XDelta, j + YDelta, k + ZDelta)
                                ||
                                !bKeepInternal && i + XDelta >= 0 && i + XDelta < inst.Width && j + YDelta >= 0 && j + YDelta < inst.Height &&
                                k + ZDelta >= 0 && k + ZDelta < nFrameNum && param.IsPointOutsideMask(i + XDelta, j + YDelta, k + ZDelta))
                            {
                                processedData[i + j * inst.Width + k * inst.Width * inst.Height] =
                                originalData[(i + XDelta) + (j + YDelta) * inst.Width + (k + ZDelta) * inst.Width * inst.Height];
                            }
                            else
                            {
                                processedData[i + j * inst.Width + k * inst.Width * inst.Height] = usBackgroundVal;
                            }
                        }
                    }
                }

                //Create New Instance
                maskedInst = new NovelInstance($"{DateTime.Now:O}", null);

                bool rslt = maskedInst.CreateImage<ushort>(
                    inst.Width, inst.Height, inst.GetBitsAllocated(),
                    inst.GetBitsStored(), Convert.ToUInt16(inst.imagePixelModule.HighBit), inst.IsSigned(), processedData);
                return rslt ? 0 : -1;
            }
            finally
            {
                m_mtxAtomicOP.ReleaseMutex();
            }
        }

        /// <summary>
        /// Each doCardiacReorientation call replaces this list, and getCardiacReorientationInfos
        /// hands out the same list object.
        /// </summary>
        private List<CardiacReorientationInfo> m_infos = new List<CardiacReorientationInfo>();
        /// <summary>
        /// Runs without the shared mutex. Writes temporary files and runs the algorithm once per
        /// time slot, appending a result or null for each slot whose parameter file could be
        /// written.
        /// </summary>
        public bool doCardiacReorientation(NovelInstance inst, float[] rawCompanion)
        {
            if (null == inst)
            {
                return false;
            }

            m_infos = new List<CardiacReorientationInfo>();

            int nTimeSlots = inst.nmMultiframeModule.NumberOfTimeSlots;
            // A zero or negative time-slot count is treated as one slot.
            nTimeSlots = nTimeSlots > 0 ? nTimeSlots : 1;
            // Bytes per slice once the values are widened to double; for example, 64 × 64 × 8 =
            // 32768.
            int nBytesPerSlice = inst.Width * inst.Height * sizeof(double);
            // Integer division: 130 frames over 4 slots gives 32 slices each, and the 2 extra
            // frames are not used.
            int nSlicesPerTimeSlot = inst.GetFrameCount() / nTimeSlots;
            byte[] rawCompanionInByteArray = utils.GetBytes(utils.floats2doubles(rawCompanion));

            List<byte[]> rawCompanionInByteArray_evenSpread = new List<byte[]>();
            for (int i = 0; i < nTimeSlots; ++i)
            {
                rawCompanionInByteArray_evenSpread.Add(new byte[nBytesPerSlice * nSlicesPerTimeSlot]);
            }

            // The companion is slice-major with time slots interleaved, so slice i of slot j
            // starts at block i·T + j; with T = 8, slice 2 of slot 3 is block 19. A companion
            // shorter than this layout makes BlockCopy throw ArgumentException.
            for (int i = 0; i < nSlicesPerTimeSlot; ++i)
            {
                int nStartLocInUnspreadArray = i * nTimeSlots * nBytesPerSlice;
                for (int j = 0; j < nTimeSlots; j++)
                {
                    Buffer.BlockCopy(rawCompanionInByteArray, nStartLocInUnspreadArray + j * nBytesPerSlice,
                                        rawCompanionInByteArray_evenSpread[j], i * nBytesPerSlice, nBytesPerSlice);
                }
            }
            #region //serial
            for (int i = 0; i < nTimeSlots; ++i)
            {
                // GetTempFileName creates an empty, uniquely named file that is overwritten here.
                // The .par, .out and .out.img paths are built from its name.
                string strTempFilePath = Path.GetTempFileName();
                using (BinaryWriter b = new BinaryWriter(File.Open(strTempFilePath, FileMode.Create)))
                {
                    b.Write(rawCompanionInByteArray_evenSpread[i]);
                }

                AutoCardiacReorientationParams tempCar = new AutoCardiacReorientationParams();
                {
                    tempCar.strInputRawDataPathFileName = strTempFilePath;
                    tempCar.nInputOffset = 0;
                    tempCar.nWidth = inst.Width;
                    tempCar.nHeight = inst.Height;
                    tempCar.nNumberOfSlices = nSlicesPerTimeSlot;
                    // DICOM Pixel Spacing lists row spacing first and column spacing second, so
                    // index 1 is the x spacing and index 0 the y spacing.
                    tempCar.dPixelSpaceingAlongX = inst.PixelSpacing[1];
                    tempCar.dPixelSpaceingAlongY = inst.PixelSpacing[0];
                    tempCar.dPixelSpaceingAlongZ = utils.getSliceThickness(inst);
                    // The null-conditional chain yields null if any link is missing.
                    // getManufacturerID then throws, as it does for an unrecognised name, and the
                    // exception leaves this method with m_infos holding only the earlier slots.
                    string strManufactureName = inst?.DcmFileObj?.GetDataset()?.Get<string>(DicomTag.Manufacturer);
                    tempCar.nManufacturerID = AutoCardiacReorientationParams.getManufacturerID(strManufactureName);

                    tempCar.strOutputParameterPathFileName = strTempFilePath + ".out";
                    tempCar.nWriteResultImage = 1;
                    tempCar.nOutputOffset = 0;
                    tempCar.strRotatedDataPathFileName = strTempFilePath + ".out.img";
                }

                // If the parameter file can't be written the slot adds nothing, so later entries
                // no longer line up with slot indices.
                bool retCode = AutoCardiacReorientationParams_InputFile.SaveCardiacReorientation_InputFile(strTempFilePath + ".par", tempCar);
                if (retCode)
                {
                    int nRet = AutoCardiacReorientation.Run(strTempFilePath + ".par");
                    switch (nRet)
                    {
                        // Only this return code counts as success. The .out file is then parsed,
                        // and a missing file yields default identity values rather than an error.
                        case 0x70320000:
                            {
                                AutoCardiacReorientationResults car = new AutoCardiacReorientationResults(tempCar.strOutputParameterPathFileName);
                                m_infos.Add(car.CardiacReorientationInfo_);
                            }
                            break;

                        default:
                            {
                                string strError = $"{i}";
                                if (nRet == 0x70320001)
                                {
                                    strError += "读输入参数文件失败";
                                }
                                else if (nRet == 0x70320002)
                                {
                                    strError += "读输入裸数据文件失败";
                                }
                                else if (nRet == 0x70320003)
                                {
                                    strError += "写输出参数文件失败";
                                }
                                else if (nRet == 0x70320004)
                                {
                                    strError += "写输出旋转图像失败";
                                }
                                // Every other code adds null, so the entry keeps its slot
                                // position.
                                m_infos.Add(null);
                            }
                            break;
                    }
                }
            }
            #endregion
            // Returns true whatever happened to individual slots, so callers must check entries
            // for null.
            return true;
        }  
        public List<CardiacReorientationInfo> getCardiacReorientationInfos()
        {
            return m_infos;
        }
        /// <summary>
        /// Interface entry point that forwards to doCardiacReorientation.
        /// </summary>
        public bool doCardiacReorientation_internal(NovelInstance inst, float[] rawCompanion)
        {
            return doCardiacReorientation(inst, rawCompanion);
        }

        /// <summary>
        /// inst must not be null. Writes extracted.raw and original.raw as headerless bytes to the
        /// current working directory, overwriting any earlier files.
        /// </summary>
        public void doRegionExtraction(NovelInstance inst)
        {
            List<NovelFrame> frames = inst.GetFrame_NM(1 /*one frame of 4 is enough*/);
            // Rows from a quarter to three quarters of the height are requested, for example 32 to
            // 96 for a height of 128.
            ushort[] newdata = utils.getPixelData4ParaHoleRecon(inst, 
                nFrameIndex: 1, nStartRowInEcatForParaHole: inst.Height / 4, nEndRowInEcatForParaHole: 3 * inst.Height / 4);

            {
                using (BinaryWriter b = new BinaryWriter(File.Open("./extracted.raw", FileMode.Create)))
                {
                    b.Write(utils.GetBytes(newdata));
                }
            }

            {
                using (BinaryWriter b = new BinaryWriter(File.Open("./original.raw", FileMode.Create)))
                {
                    // Frames are appended back to back in list order.
                    foreach (NovelFrame frame in frames)
                    {
                        ushort[] data = frame.GetPixelData<ushort>();
                        b.Write(utils.GetBytes(data));
                    }
                }
            }
        }
    }
}
