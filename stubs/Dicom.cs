// Stand-in for the Dicom namespace of fo-dicom, which no registry here serves: a DICOM tag and a
// small tag-to-value store, with only the members that the library calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dicom
{
    public sealed record DicomTag(ushort Group, ushort Element)
    {
        public static readonly DicomTag Manufacturer = new DicomTag(0x0008, 0x0070);
        public static readonly DicomTag SliceThickness = new DicomTag(0x0018, 0x0050);
    }

    public class DicomDataset
    {
        private readonly Dictionary<DicomTag, object> m_values = new Dictionary<DicomTag, object>();

        public void Set(DicomTag tag, object value)
        {
            m_values[tag] = value;
        }

        /// <summary>
        /// Throws KeyNotFoundException when the tag is not set.
        /// </summary>
        public T Get<T>(DicomTag tag)
        {
            return (T)Convert.ChangeType(m_values[tag], typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
