using System;

namespace MFR_common
{
    public static class MFR_common
    {
        // The length of the record that vmMFRconfig.ToBlob writes.
        public const int RecordLength = 55;

        public static byte[] normalize(byte[] data)
        {
            byte[] record = new byte[RecordLength];
            Array.Copy(data, record, Math.Min(data.Length, RecordLength));
            return record;
        }
    }
}
