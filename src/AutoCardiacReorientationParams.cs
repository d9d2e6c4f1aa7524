/*
 * Holds the settings for one automatic cardiac reorientation run as public fields, and can flatten
 * them into a single key string. getManufacturerID turns a scanner manufacturer name into the
 * number stored in nManufacturerID. The parameter-file writer reads these fields to fill in a .par
 * template.
 */
using System;
using NovelPathHelper;

namespace PostReconProcess
{
    internal class AutoCardiacReorientationParams
    {
        public string strInputRawDataPathFileName = "";
        public Int64 nInputOffset = 0;
        public int nWidth = 0;
        public int nHeight = 0;
        public int nNumberOfSlices = 0;
        public double dPixelSpaceingAlongX = 1.0;
        public double dPixelSpaceingAlongY = 1.0;
        public double dPixelSpaceingAlongZ = 1.0;
        public int nManufacturerID = 4;
        public string strOutputParameterPathFileName = "";
        public int nWriteResultImage = 0;
        public Int64 nOutputOffset = 0;
        public string strRotatedDataPathFileName = "";
        /// <summary>
        /// Only generateParamString reads this field. The .par writer has no key for it, so it
        /// never reaches the parameter file.
        /// </summary>
        public int nTimeSlotIdx = 1;
        //other parameters on demand

        public static int getManufacturerID(string strManufactureName)
        {
            int nManufacturerID = 4;
            // Checks run in this order and the first substring hit wins; for example, "Philips
            // Medical Systems" gives 3. "GE" is case-sensitive and tested last. A null name makes
            // Contains throw NullReferenceException, and a name matching no branch throws too.
            if (strManufactureName.Contains("Siemens") || strManufactureName.Contains("SIEMENS"))
            {
                nManufacturerID = 2;
            }
            else if (strManufactureName.Contains("Philips") || strManufactureName.Contains("PHILIPS"))
            {
                nManufacturerID = 3;
            }
            else if (strManufactureName.Contains("Novel Medical Parallel Hole"))
            {
                nManufacturerID = 4;
            }
            else if (strManufactureName.Contains("Novel Medical MPH"))
            {
                nManufacturerID = 5;
            }
            else if (strManufactureName.Contains("GE"))
            {
                nManufacturerID = 1;
            }
            else
            {
                throw new Exception("unknown manufacturer name");
            }
            return nManufacturerID;
        }

        public string generateParamString()
        {
            // The input path is joined with no separator. Integers use D and spacings F6, so width
            // 64, height 64, 32 slices, ID 2 and defaults elsewhere give
            // "<path>AutoCardiacReorientation_0_64_64_32_2_0_0_1_1.000000_1.000000_1.000000".
            return this.strInputRawDataPathFileName + string.Format("AutoCardiacReorientation_{0:D}_{1:D}_{2:D}_{3:D}_{4:D}_{5:D}_{6:D}_{7:D}", this.nInputOffset, this.nWidth, this.nHeight, this.nNumberOfSlices, this.nManufacturerID, this.nWriteResultImage, this.nOutputOffset, this.nTimeSlotIdx)
                + string.Format("_{0:F6}_{1:F6}_{2:F6}", this.dPixelSpaceingAlongX, this.dPixelSpaceingAlongY, this.dPixelSpaceingAlongZ);
        }
    }
}
