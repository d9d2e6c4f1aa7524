// Stand-in for the maker's DICOM-info library (namespace NovelDicomInfo): the two DICOM modules
// of an image that the library reads.
namespace NovelDicomInfo
{
    public class NMMultiframeModule
    {
        public int NumberOfDetectors { get; set; } = 1;
        public int NumberOfEnergyWindows { get; set; } = 1;
        public int NumberOfTimeSlots { get; set; } = 1;
    }

    public class ImagePixelModule
    {
        public ushort HighBit { get; set; }
    }
}
