using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZENVIRO
{
    /// <summary>
    /// The encrypted firmware file (.bcf).
    /// The whole file is encrypted with AES-128 in CBC mode with PKCS7 padding; key and IV come
    /// from the update dongle. The decrypted content starts with the line
    /// "BCF;&lt;format&gt;;&lt;file version&gt;". Lines end in '\n', a '\r' before it is dropped. A
    /// format lower than <see cref="Format"/> is obsolete.
    /// Then follows one line per device setup with 13 fields split by ';': setup article number;
    /// hardware version; device name; charger firmware version; charger page size; charger page
    /// amount; charger firmware start; charger firmware size; display firmware version; display
    /// page size; display page amount; display firmware start; display firmware size. An empty
    /// line ends the table.
    /// Then follow the firmware images as raw bytes. A start is a byte offset into the decrypted
    /// content, a size a count of bytes. A setup without a display has display start 0.
    /// </summary>
    class UpdateFile
    {
        /// <summary>
        /// The file format this class reads.
        /// </summary>
        private const int Format = 1;

        private const int TableFieldCount = 13;

        public enum Device
        {
            Charger,
            Display
        }

        public class FirmwareData
        {
            /// <summary>
            /// "major.minor.build"
            /// </summary>
            public string FirmwareVersion { get; set; }
            public uint PageSize { get; set; }
            public uint PageAmount { get; set; }
            public uint FirmwareStartAdress { get; set; }
            public uint FirmwareFileSize { get; set; }
        }

        public class TableEntry
        {
            public string DeviceName { get; set; }
            public FirmwareData ChargerData { get; private set; }
            public FirmwareData DisplayData { get; private set; }

            public TableEntry()
            {
                this.ChargerData = new FirmwareData();
                this.DisplayData = new FirmwareData();
            }
        }

        public string Filename { get; set; }

        public byte[] AESKey { get; set; }

        public byte[] AESIV { get; set; }

        public string UpdateFileVersion { get; private set; }

        public uint PageSize { get; private set; }

        public uint PageCount { get; private set; }

        /// <summary>
        /// Decrypted content of the file, set by CheckUpdateFile.
        /// </summary>
        private byte[] _content;

        /// <summary>
        /// Offset of the first table line, right behind the header line.
        /// </summary>
        private int _tableStart;

        /// <summary>
        /// Entries keyed by setup article number and hardware version, joined by ';', which no
        /// field can hold.
        /// </summary>
        private readonly Dictionary<string, TableEntry> _table = new Dictionary<string, TableEntry>();

        /// <summary>
        /// Image chosen by ReadFirmware.
        /// </summary>
        private byte[] _firmware;

        /// <summary>
        /// Reads and decrypts the file. Returns true for a valid file, false for an invalid one and
        /// null for an obsolete one.
        /// </summary>
        public bool? CheckUpdateFile()
        {
            _content = null;
            _table.Clear();
            byte[] content;
            try
            {
                byte[] encrypted = File.ReadAllBytes(Filename);
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor(AESKey, AESIV))
                    {
                        content = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            int position = 0;
            string header = ReadLine(content, ref position);
            string[] fields = header == null ? new string[0] : header.Split(';');
            int format;
            if (fields.Length < 3 || fields[0] != "BCF" || !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out format))
                return false;

            if (format < Format)
                return null;

            _content = content;
            _tableStart = position;
            UpdateFileVersion = fields[2];
            return true;
        }

        public bool ReadUpdateTable()
        {
            _table.Clear();
            if (_content == null)
                return false;

            int position = _tableStart;
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(_content, ref position)))
            {
                string[] fields = line.Split(';');
                if (fields.Length != TableFieldCount)
                    return false;

                TableEntry entry = new TableEntry();
                entry.DeviceName = fields[2];
                if (!ReadFirmwareData(fields, 3, entry.ChargerData) || !ReadFirmwareData(fields, 8, entry.DisplayData))
                    return false;

                _table[fields[0] + ";" + fields[1]] = entry;
            }

            return _table.Count > 0;
        }

        /// <summary>
        /// Returns null when the file has no entry for this setup and hardware version.
        /// </summary>
        public TableEntry GetDeviceData(string setupArticleNumber, string hwVersion)
        {
            TableEntry entry;
            _table.TryGetValue(setupArticleNumber + ";" + hwVersion, out entry);
            return entry;
        }

        /// <summary>
        /// Keeps the image of the device for GetPage, with PageSize and PageCount.
        /// </summary>
        public bool ReadFirmware(string setupArticleNumber, Device device, string hwVersion)
        {
            TableEntry entry = GetDeviceData(setupArticleNumber, hwVersion);
            if (entry == null)
                return false;

            FirmwareData data = device == Device.Charger ? entry.ChargerData : entry.DisplayData;
            if (data.PageSize == 0 || data.FirmwareStartAdress == 0 || (ulong)data.FirmwareStartAdress + data.FirmwareFileSize > (ulong)_content.Length)
                return false;

            _firmware = new byte[data.FirmwareFileSize];
            Array.Copy(_content, data.FirmwareStartAdress, _firmware, 0, _firmware.Length);
            PageSize = data.PageSize;
            PageCount = (data.FirmwareFileSize + data.PageSize - 1) / data.PageSize;
            return true;
        }

        /// <summary>
        /// Bytes past the end of the image are 0xFF, as in erased flash.
        /// </summary>
        public byte[] GetPage(ushort pageNumber)
        {
            byte[] page = new byte[PageSize];
            for (int i = 0; i < page.Length; i++)
                page[i] = 0xFF;

            long offset = (long)pageNumber * PageSize;
            if (offset < _firmware.Length)
                Array.Copy(_firmware, offset, page, 0, Math.Min(page.Length, _firmware.Length - offset));

            return page;
        }

        /// <summary>
        /// Fills data from the five fields from index first on: firmware version, page size, page
        /// amount, firmware start and firmware size.
        /// </summary>
        private static bool ReadFirmwareData(string[] fields, int first, FirmwareData data)
        {
            uint pageSize, pageAmount, start, size;
            if (!uint.TryParse(fields[first + 1], NumberStyles.None, CultureInfo.InvariantCulture, out pageSize) ||
                !uint.TryParse(fields[first + 2], NumberStyles.None, CultureInfo.InvariantCulture, out pageAmount) ||
                !uint.TryParse(fields[first + 3], NumberStyles.None, CultureInfo.InvariantCulture, out start) ||
                !uint.TryParse(fields[first + 4], NumberStyles.None, CultureInfo.InvariantCulture, out size))
                return false;

            data.FirmwareVersion = fields[first];
            data.PageSize = pageSize;
            data.PageAmount = pageAmount;
            data.FirmwareStartAdress = start;
            data.FirmwareFileSize = size;
            return true;
        }

        /// <summary>
        /// Returns the line from position on, without its "\r\n" or "\n", and moves position behind
        /// it; null at the end of the content.
        /// </summary>
        private static string ReadLine(byte[] content, ref int position)
        {
            if (position >= content.Length)
                return null;

            int end = Array.IndexOf(content, (byte)'\n', position);
            if (end < 0)
                end = content.Length;

            int length = end - position;
            if (length > 0 && content[end - 1] == '\r')
                length--;

            string line = Encoding.UTF8.GetString(content, position, length);
            position = end + 1;
            return line;
        }
    }
}
