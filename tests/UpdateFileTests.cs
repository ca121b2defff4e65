/*
 * Tests UpdateFile against encrypted .bcf files written to a per-test temporary folder. Each file
 * holds a text header and table padded to 256 bytes, then 16 image bytes, so table offsets count
 * from the start of the decrypted content. Each test calls CheckUpdateFile first, then
 * ReadUpdateTable, then GetDeviceData or ReadFirmware and GetPage.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ZENVIRO.Tests
{
    public class UpdateFileTests : IDisposable
    {
        /// <summary>
        /// Fixed key bytes 1 to 16 and IV bytes 101 to 116; Iv also serves as a wrong key.
        /// </summary>
        private static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        private static readonly byte[] Iv = Enumerable.Range(101, 16).Select(i => (byte)i).ToArray();

        /// <summary>
        /// Charger image of 10 bytes at offset 256, display image of 6 bytes at offset 266.
        /// </summary>
        private static readonly byte[] Images = Enumerable.Range(0x40, 16).Select(i => (byte)i).ToArray();

        /// <summary>
        /// Read by the assertions as part number, revision, name, then charger version, page size,
        /// page count, start and size, then the same five for the display. The first line ends in
        /// CRLF and its display has zero pages. The third charger image ends at 273, one byte past
        /// the 272-byte content.
        /// </summary>
        private const string Table =
            "4,001,660;V1.0;SEL1 charger;1.2.3;4;3;256;10;;2;0;0;0\r\n" +
            "4,071,055;V2.0;Twin charger;2.0.1;8;2;256;10;1.1.0;2;3;266;6\n" +
            "4,001,694;V1.0;Cut charger;1.0.0;4;3;266;7;;0;0;0;0\n" +
            "\n";

        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own folder, which Dispose
        /// removes recursively.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public UpdateFileTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Writes text, padded to 256 bytes, and the images as an encrypted .bcf.
        /// </summary>
        private UpdateFile Write(string text, byte[] key)
        {
            byte[] content = new byte[256 + Images.Length];
            Encoding.ASCII.GetBytes(text).CopyTo(content, 0);
            Images.CopyTo(content, 256);

            string filename = Path.Combine(_folder, "firmware.bcf");
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                // Only the file bytes use key; the UpdateFile below always gets Key, so passing
                // another key yields a file it cannot decrypt.
                File.WriteAllBytes(filename, aes.EncryptCbc(content, Iv, PaddingMode.PKCS7));
            }

            UpdateFile file = new UpdateFile();
            file.Filename = filename;
            file.AESKey = Key;
            file.AESIV = Iv;
            return file;
        }

        [Fact]
        public void FirmwareComesBackPageByPage()
        {
            UpdateFile file = Write("BCF;1;2026.12\n" + Table, Key);

            Assert.True(file.CheckUpdateFile());
            Assert.Equal("2026.12", file.UpdateFileVersion);
            Assert.True(file.ReadUpdateTable());

            UpdateFile.TableEntry entry = file.GetDeviceData("4,001,660", "V1.0");
            Assert.Equal("SEL1 charger", entry.DeviceName);
            Assert.Equal("1.2.3", entry.ChargerData.FirmwareVersion);
            Assert.Equal(new uint[] { 4, 3, 256, 10 }, new[] { entry.ChargerData.PageSize, entry.ChargerData.PageAmount, entry.ChargerData.FirmwareStartAdress, entry.ChargerData.FirmwareFileSize });
            Assert.Equal(0u, entry.DisplayData.FirmwareStartAdress);
            Assert.Equal("1.1.0", file.GetDeviceData("4,071,055", "V2.0").DisplayData.FirmwareVersion);

            Assert.True(file.ReadFirmware("4,001,660", UpdateFile.Device.Charger, "V1.0"));
            Assert.Equal(4u, file.PageSize);
            Assert.Equal(3u, file.PageCount);
            Assert.Equal(Images.Take(4), file.GetPage(0));
            Assert.Equal(Images.Skip(4).Take(4), file.GetPage(1));
            // Ten bytes over 4-byte pages leave 0x48 and 0x49 for the last page, which is filled
            // up with 0xFF.
            Assert.Equal(new byte[] { 0x48, 0x49, 0xFF, 0xFF }, file.GetPage(2));

            Assert.True(file.ReadFirmware("4,071,055", UpdateFile.Device.Display, "V2.0"));
            Assert.Equal(3u, file.PageCount);
            // Display page 2 starts at 266 + 2 × 2 = 270, which is image byte 14, and its two
            // bytes fill the page.
            Assert.Equal(Images.Skip(14).Take(2), file.GetPage(2));
        }

        [Fact]
        public void UnknownSetupsMissingDisplaysAndCutImagesAreRefused()
        {
            UpdateFile file = Write("BCF;1;2026.12\n" + Table, Key);
            Assert.True(file.CheckUpdateFile());
            Assert.True(file.ReadUpdateTable());

            Assert.Null(file.GetDeviceData("4,001,668", "V1.0"));
            // A matching part number is not enough; the revision must match too.
            Assert.Null(file.GetDeviceData("4,001,660", "V2.0"));
            Assert.False(file.ReadFirmware("4,001,668", UpdateFile.Device.Charger, "V1.0"));
            Assert.False(file.ReadFirmware("4,001,660", UpdateFile.Device.Display, "V1.0"));
            Assert.False(file.ReadFirmware("4,001,694", UpdateFile.Device.Charger, "V1.0"));
        }

        [Fact]
        public void InvalidAndObsoleteFilesAreRecognised()
        {
            // A wrong key or an unknown tag gives false, while format 0 gives null.
            Assert.False(Write("BCF;1;2026.12\n" + Table, Iv).CheckUpdateFile());
            Assert.False(Write("XYZ;1;2026.12\n" + Table, Key).CheckUpdateFile());
            Assert.Null(Write("BCF;0;2019.1\n" + Table, Key).CheckUpdateFile());
        }

        [Fact]
        public void TableLineWithAFieldMissingIsInvalid()
        {
            // This line has twelve fields instead of thirteen, so the table read fails although
            // the header passes.
            UpdateFile file = Write("BCF;1;2026.12\n4,001,660;V1.0;SEL1 charger;1.2.3;4;3;256;10;;0;0;0\n\n", Key);

            Assert.True(file.CheckUpdateFile());
            Assert.False(file.ReadUpdateTable());
        }
    }
}
