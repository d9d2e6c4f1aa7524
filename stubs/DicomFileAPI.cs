// Stand-in for the maker's DICOM-file library (namespace DicomFileAPI): a DICOM file held in
// memory as its dataset.
using Dicom;

namespace DicomFileAPI
{
    public class DcmFile
    {
        private readonly DicomDataset m_dataset = new DicomDataset();

        public DicomDataset GetDataset()
        {
            return m_dataset;
        }
    }
}
