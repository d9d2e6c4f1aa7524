/*
 * Parses the key:=value result file of a reorientation run into a CardiacReorientationInfo. The
 * constructor reads the file once, and '#' starts a comment. Only four keys are recognised: a
 * nine-value matrix, two angles and a three-value centre. Absent keys, value lists of the wrong
 * length, or a missing file leave the defaults of CardiacReorientationInfo in place.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace PostReconProcess
{
    /// <summary>
    /// analysis auto cardiac reorientation result file
    /// </summary>
    class AutoCardiacReorientationResults
    {
        /// <summary>
        /// Starts with the identity matrix, zero angles and a zero centre. A null or missing path
        /// leaves these unchanged and raises no error.
        /// </summary>
        private CardiacReorientationInfo info = new CardiacReorientationInfo();
        public AutoCardiacReorientationResults(string filePath)
        {
            if (filePath != null)
            {
                if (File.Exists(filePath))
                {
                    using (StreamReader reader = new StreamReader(filePath))
                    {
                        string pLine = reader.ReadLine();
                        while (pLine != null)
                        {
                            // Text from the first '#' onward is removed before trimming, so
                            // "AlphaAngle:=12.5 # deg" yields 12.5.
                            int nCommentIdx = pLine.IndexOf('#');
                            if (-1 != nCommentIdx)
                            {
                                pLine = pLine.Remove(nCommentIdx);
                            }
                            pLine = pLine.Trim(new char[] { ' ', '\r', '\n', '\t' });

                            //TranslationRotatedMatrix:=
                            int nEqualIdx = pLine.IndexOf('=');
                            if (pLine.StartsWith("TranslationRotatedMatrix:="))
                            {
                                pLine = pLine.Substring(nEqualIdx + 1);
                                string[] strArray = pLine.Split(new char[] { ',' });
                                List<double> llf = new List<double>();
                                foreach (string str in strArray)
                                {
                                    llf.Add(Convert.ToDouble(str));
                                }
                                // A list of any length other than nine is discarded silently.
                                if (9 == llf.Count)
                                {
                                    this.info.RotationMatrix = llf.ToArray();
                                }
                            }

                            //AlphaAngle
                            else if (pLine.StartsWith("AlphaAngle:="))
                            {
                                pLine = pLine.Substring(nEqualIdx + 1);
                                this.info.Alpha = Convert.ToDouble(pLine);
                            }

                            //BetaAngle
                            else if (pLine.StartsWith("BeltaAngle:="))
                            {
                                // Matches only the key spelled "BeltaAngle:=". As with every key,
                                // a later line with the same key overwrites the earlier value.
                                pLine = pLine.Substring(nEqualIdx + 1);
                                this.info.Beta = Convert.ToDouble(pLine);
                            }

                            //GeneralEllipsoidCenter:=
                            else if (pLine.StartsWith("GeneralEllipsoidCenter:="))
                            {
                                pLine = pLine.Substring(nEqualIdx + 1);
                                string[] strArray = pLine.Split(new char[] { ',' });
                                List<double> llf = new List<double>();
                                foreach (string str in strArray)
                                {
                                    llf.Add(Convert.ToDouble(str));
                                }
                                // Only exactly three values replace the centre.
                                if (3 == llf.Count)
                                {
                                    this.info.EllipsoidCenter = llf.ToArray();
                                }
                            }

                            pLine = reader.ReadLine();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the held info object itself, not a copy; that object's array getters do copy.
        /// </summary>
        public CardiacReorientationInfo CardiacReorientationInfo_
        {
            get
            {
                return this.info;
            }
        }
    }

}
