/*
 * Writes an auto cardiac reorientation parameter file by copying a template line by line and
 * putting values from an AutoCardiacReorientationParams into it. ACRParam indexes
 * ACR_PARAM_STRING, and the index that a template line matches selects which field is written
 * after the key. Lines containing no key are copied unchanged, so the template decides which keys
 * appear and in what order.
 */
using System;
using System.IO;
using System.Text;
using NovelPathHelper;



namespace PostReconProcess
{
    // input parameters about Auto Cardiac Reorientation
    class AutoCardiacReorientationParams_InputFile
    {
        /// <summary>
        /// Member order must match ACR_PARAM_STRING entry for entry, because the switch turns the
        /// array index found for a line back into an enum case. ACR_TotalParamNum is the key count,
        /// 13, and it sizes that array.
        /// </summary>
        public enum ACRParam
        {
            ACR_InputRawFileName = 0,
            ACR_InputOffset,
            ACR_Width,
            ACR_Height,
            ACR_NumOfSlices,
            ACR_PixelSpacingX,
            ACR_PixelSpacingY,
            ACR_PixelSpacingZ,
            ACR_ManufactureID,
            ACR_OutputParamFilePath,
            ACR_WhetherGenerateRotatedImage,
            ACR_OutputOffset,
            ACR_RotatedImageFilePath,

            ACR_TotalParamNum
        };

        /// <summary>
        /// The array is declared with exactly ACR_TotalParamNum slots, so adding a key also means
        /// adding an enum member at the same position.
        /// </summary>
        public static readonly string[] ACR_PARAM_STRING = new string[(int)ACRParam.ACR_TotalParamNum]
        {
            "InputRawDataPathFileName:=",
            "InputOffset:=",
            "Width:=",
            "Height:=",
            "NumberOfSlices:=",
            "PixelSpaceingAlongX:=",
            "PixelSpaceingAlongY:=",
            "PixelSpaceingAlongZ:=",
            "ManufacturerID:=",
            "OutputParameterPathFileName:=",
            "WriteResultImage:=",
            "OutputOffset:=",
            "RotatedDataPathFileName:="
        };

        /// <summary>
        /// Returns false when the template is missing or when any exception occurs while reading or
        /// writing; otherwise it returns true. After an exception the output file may already be
        /// partly written.
        /// </summary>
        public static bool SaveCardiacReorientation_InputFile(string strFilePath, AutoCardiacReorientationParams param)
        {
            string strTemplateFilePath = Path.Combine(AlgorithmHelper.AlgorithmReconTemplatesPath, "AutoCardiacReorientation.par");
            if (!File.Exists(strTemplateFilePath))
            {
                return false;
            }

            try
            {
                // The template is read with Encoding.Default, while the output writer uses
                // StreamWriter's default encoding, UTF-8.
                using (StreamReader rInput = new StreamReader(strTemplateFilePath, Encoding.Default))
                {
                    using (StreamWriter writer = new StreamWriter(strFilePath))
                    {
                        string pLine = "";
                        while (!rInput.EndOfStream)
                        {
                            Boolean bFlagWriteLine = false;
                            pLine = rInput.ReadLine();
                            string line = pLine.Trim(new char[] { ' ' });
                            // FindIndex returns the first key that occurs anywhere in the
                            // space-trimmed line. The whole line is then replaced, so any old
                            // value, leading text or trailing text on that template line is
                            // dropped.
                            int nLoc = Array.FindIndex(ACR_PARAM_STRING, 0, str => line.Contains(str));
                            if (-1 != nLoc)
                            {
                                bFlagWriteLine = true;
                                // The canonical key is written, not the template's own spelling or
                                // indentation.
                                writer.Write(ACR_PARAM_STRING[nLoc]);
                                switch (nLoc)
                                {
                                    case (int)ACRParam.ACR_InputRawFileName:
                                        writer.Write(param.strInputRawDataPathFileName);
                                        break;
                                    case (int)ACRParam.ACR_InputOffset:
                                        writer.Write(param.nInputOffset);
                                        break;
                                    case (int)ACRParam.ACR_Width:
                                        writer.Write(param.nWidth);
                                        break;
                                    case (int)ACRParam.ACR_Height:
                                        writer.Write(param.nHeight);
                                        break;
                                    case (int)ACRParam.ACR_NumOfSlices:
                                        writer.Write(param.nNumberOfSlices);
                                        break;
                                    case (int)ACRParam.ACR_PixelSpacingX:
                                        // Spacings are written with nine decimals in the current
                                        // culture; for example, 2.5 becomes 2.500000000.
                                        writer.Write(string.Format("{0:F9}", param.dPixelSpaceingAlongX));
                                        break;
                                    case (int)ACRParam.ACR_PixelSpacingY:
                                        writer.Write(string.Format("{0:F9}", param.dPixelSpaceingAlongY));
                                        break;
                                    case (int)ACRParam.ACR_PixelSpacingZ:
                                        writer.Write(string.Format("{0:F9}", param.dPixelSpaceingAlongZ));
                                        break;
                                    case (int)ACRParam.ACR_ManufactureID:
                                        writer.Write(param.nManufacturerID);
                                        break;
                                    case (int)ACRParam.ACR_OutputParamFilePath:
                                        writer.Write(param.strOutputParameterPathFileName);
                                        break;
                                    case (int)ACRParam.ACR_WhetherGenerateRotatedImage:
                                        writer.Write(param.nWriteResultImage);
                                        break;
                                    case (int)ACRParam.ACR_OutputOffset:
                                        writer.Write(param.nOutputOffset);
                                        break;
                                    case (int)ACRParam.ACR_RotatedImageFilePath:
                                        writer.Write(param.strRotatedDataPathFileName);
                                        break;

                                    default:
                                        break;
                                }

                                // Replaced lines end with a bare line feed, while copied lines use
                                // WriteLine's Environment.NewLine, so on Windows one file can mix
                                // the two endings.
                                writer.Write("\n");
                            }

                            if (!bFlagWriteLine)
                            {
                                writer.WriteLine(pLine);
                            }
                        }
                        writer.Flush();
                        writer.Close();
                        rInput.Close();
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
