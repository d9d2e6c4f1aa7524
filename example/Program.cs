// Builds a 32 x 32 x 32 volume holding a bright ellipsoid, runs each job of PostProcess on it and
// prints a line per job.
using System;
using System.IO;
using System.Linq;
using Dicom;
using DicomFileAPI;
using NovelImageObjectNS;
using PostReconProcess;

namespace PostReconProcessExample
{
    class Program
    {
        /// <summary>
        /// Side of the cubic volume. Voxel n lies at x = n % N, y = n / N % N and z = n / (N * N),
        /// the same order that at() and the averages below use.
        /// </summary>
        const int N = 32;

        static void Main()
        {
            MaskingEllipsoid ellipsoid = new MaskingEllipsoid(10, 6, 4, 12, 14, 16);
            ushort[] data = new ushort[N * N * N];
            for (int n = 0; n < data.Length; ++n)
            {
                // Inside voxels get 1000 + 10 x, so x = 12 gives 1120 and no value exceeds 1310.
                // Outside voxels get 50, so for this input bright() and its 1000 cut count exactly
                // the ellipsoid voxels.
                data[n] = (ushort)(ellipsoid.IsPointInMask(n % N, n / N % N, n / (N * N)) ? 1000 + 10 * (n % N) : 50);
            }
            NovelInstance inst = new NovelInstance("example", new DcmFile());
            // Width and height are N, with 16 bits allocated and stored, high bit 15 and unsigned
            // values. The frame count works out to data.Length / (N * N) = 32 slices.
            inst.CreateImage(N, N, 16, 16, 15, false, data);
            // The dataset starts empty and reading an unset tag throws KeyNotFoundException, so
            // these tags are set by hand. The thickness is stored as text and converted to double
            // when read.
            inst.DcmFileObj.GetDataset().Set(DicomTag.Manufacturer, "SIEMENS");
            inst.DcmFileObj.GetDataset().Set(DicomTag.SliceThickness, "1.0");
            Console.WriteLine($"volume {N}x{N}x{N}: ellipsoid 10 x 6 x 4 about (12, 14, 16) holding 1000 + 10 x, {bright(inst)} voxels; 50 elsewhere");

            PostProcess process = new PostProcess();
            NovelInstance result = null;
            double[] dScaleCenter = { 12, 14, 16 };
            // result is filled by reference and reused by the later calls, each of which replaces
            // it.
            process.doScalingNN(inst, 2, dScaleCenter, ref result);
            Console.WriteLine($"nearest-neighbour scaling x2 about (12, 14, 16): {bright(result)} bright voxels, voxel (13, 14, 16) = {at(result, 13, 14, 16)}");
            process.doScalingLinear(inst, 2, dScaleCenter, ref result);
            // Output x 13 maps back to source x 12 + (13 - 12) / 2 = 12.5, halfway between 1120
            // and 1130. That is the point the message calls source x 12.5.
            Console.WriteLine($"linear scaling x2 about (12, 14, 16): {bright(result)} bright voxels, voxel (13, 14, 16) = {at(result, 13, 14, 16)} (source x 12.5)");

            NovelInstance thresholded = null;
            // Voxels under half of the maximum are dropped, and the count below takes any nonzero
            // voxel as kept.
            process.doThresholding(inst, 0.5, ref thresholded);
            Console.WriteLine($"thresholding at 50% of maximum {data.Max()}: {thresholded.GetPixelData<ushort>().Count(v => v > 0)} voxels kept");

            // Centring is on and the inside is kept. The tests show the ellipsoid centre moved to
            // the volume centre, here from (12, 14, 16) to (16, 16, 16), so the printed averages
            // should lie near 16.
            process.doMaskingAndCentering(inst, new MaskingEllipsoid(5, 5, 5, 12, 14, 16), true, true, ref result);
            ushort[] masked = result.GetPixelData<ushort>();
            int[] kept = Enumerable.Range(0, masked.Length).Where(n => masked[n] > 0).ToArray();
            Console.WriteLine($"masking with a sphere of radius 5 about (12, 14, 16), centred: {kept.Length} voxels kept, their centre ({kept.Average(n => n % N):F1}, {kept.Average(n => n / N % N):F1}, {kept.Average(n => n / (N * N)):F1})");

            // The thresholded voxels, converted to float, are passed in as the raw companion. The
            // results are read afterwards, one entry per time slot, and this volume has the
            // default of one.
            process.doCardiacReorientation(inst, Array.ConvertAll(thresholded.GetPixelData<ushort>(), v => (float)v));
            foreach (CardiacReorientationInfo info in process.getCardiacReorientationInfos())
            {
                Console.WriteLine($"cardiac reorientation of the thresholded volume: centre ({string.Join(", ", info.EllipsoidCenter.Select(d => d.ToString("F1")))}), alpha {info.Alpha:F1}, beta {info.Beta:F1} degrees");
            }

            process.doRegionExtraction(inst);
            // Both files are written to the working directory. With 2-byte voxels, rows 8 to 23 of
            // a 32-wide frame make 16 x 32 x 2 = 1024 bytes. The tests show original.raw holding
            // one frame, which here is 2048 bytes.
            Console.WriteLine($"region extraction: extracted.raw {new FileInfo("extracted.raw").Length} bytes (rows 8 to 23 of frame 1), original.raw {new FileInfo("original.raw").Length} bytes");
        }

        static int bright(NovelInstance inst)
        {
            return inst.GetPixelData<ushort>().Count(v => v >= 1000);
        }

        static ushort at(NovelInstance inst, int i, int j, int k)
        {
            // Uses the same x-fastest layout as the loop that fills the data, and expects the
            // image to be N voxels on each side.
            return inst.GetPixelData<ushort>()[i + (j + k * N) * N];
        }
    }
}
