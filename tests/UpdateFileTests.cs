/*
 * Tests of the update package: the CRC32 used as its checksum, a pack-and-open round trip through
 * CUpdateFile, and packages that Open must refuse. The hand-built package in the third test shows
 * the layout as written here: a leading uint 8, the deflated config length and file length each
 * XORed with 1024, the deflated XML config, the deflated file, then a CRC32 over all bytes before
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace ObtaRen.Tests
{
    public class UpdateFileTests
    {
        [Fact]
        public void Crc32_GivesTheStandardCheckValue()
        {
            // The ASCII digits 1 to 9 are the standard CRC-32 check input, whose expected result
            // is 0xCBF43926.
            Assert.Equal(0xCBF43926u, new Crc32().ComputeChecksum(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void SavedPackage_OpensWithItsFilesAndInfo()
        {
            using (CTestInstall install = new CTestInstall())
            {
                string strNote = Path.Combine(install.Root, "note.bin");
                byte[] arrNote = new byte[2000];
                // A fixed seed gives the same 2000 bytes on every run, so a failure can be
                // reproduced.
                new Random(1).NextBytes(arrNote);
                File.WriteAllBytes(strNote, arrNote);
                string strDict = install.WriteDictionary(Path.Combine(install.Root, "medical.dct"), "{0A1B2C3D-4E5F-4061-8293-A4B5C6D7E8F9}");
                // The time has no fractional seconds, so the equality check after opening does not
                // depend on sub-second precision.
                DateTime dtModified = new DateTime(2026, 11, 30, 17, 45, 10);
                string strPackage = Path.Combine(install.Root, "update.upd");
                // A Russian description long enough that the config crosses a 1024-byte chunk
                SDictLocaleInfo russian = new SDictLocaleInfo { ID = "1049", Name = "Медицина", Copyright = "(c) Медицина",
                    Description = String.Concat(Enumerable.Repeat("Термины медицины. ", 100)) };

                CUpdateFile packer = new CUpdateFile();
                Assert.True(packer.ParseFileList(new Dictionary<string, SFileInfo> {
                    { strNote, CTestInstall.CopiedFile(dtModified) },
                    { strDict, CTestInstall.ImportedDictionary(CTestInstall.Locale("1033", "Medical"), russian) } }));
                Assert.True(packer.Save(strPackage));

                CUpdateFile updateFile = new CUpdateFile();
                Assert.True(updateFile.Open(strPackage));
                SFileInfo note = (SFileInfo)updateFile.FileList.GetValue(0);
                SFileInfo dict = (SFileInfo)updateFile.FileList.GetValue(1);
                // Files and FileList are read by position, so the test expects the entries to come
                // back in the order they were given to ParseFileList.
                Assert.Equal(arrNote, File.ReadAllBytes(updateFile.Files[0]));
                Assert.Equal(File.ReadAllText(strDict), File.ReadAllText(updateFile.Files[1]));
                Assert.False(note.Imported);
                Assert.Equal(dtModified, note.LastModified);
                Assert.True(dict.Imported);
                // Only the file's name is kept in the package, not the folder it was packed from.
                Assert.Equal("medical.dct", dict.FileName);
                Assert.Equal(2, dict.LocaleInf.Length);
                SDictLocaleInfo opened = dict.LocaleInf[1];
                // The Cyrillic fields, with the description spanning a 1024-byte chunk, must come
                // back character for character.
                Assert.Equal(new[] { russian.ID, russian.Name, russian.Description, russian.Copyright },
                    new[] { opened.ID, opened.Name, opened.Description, opened.Copyright });

                // The checksum covers the file's bytes: a changed byte of the note (stored as is) is refused
                byte[] arrPackage = File.ReadAllBytes(strPackage);
                // This finds the first offset at which the note's first 100 bytes appear inside
                // the package and flips bits of that byte with XOR 0x55; Open must then fail on
                // the checksum.
                arrPackage[Enumerable.Range(0, arrPackage.Length).First(i => arrPackage.Skip(i).Take(100).SequenceEqual(arrNote.Take(100)))] ^= 0x55;
                File.WriteAllBytes(strPackage, arrPackage);
                Assert.False(new CUpdateFile().Open(strPackage));
                // Saving into a folder that does not exist must return false.
                Assert.False(packer.Save(Path.Combine(install.Root, "missing", "update.upd")));
            }
        }

        [Fact]
        public void Open_RefusesAFileNameThatLeavesTheTempFolder()
        {
            // The file name starts with ..\ and would resolve outside the folder the package is
            // unpacked into; the rest of the entry is well formed.
            string strXml = "<Dictionaries><Dictionary><Filename>..\\escaped.txt</Filename><Type>0</Type><DirID></DirID>"
                + "<LastModified>01.12.2026 10:00:00</LastModified><Locales /></Dictionary></Dictionaries>";
            byte[] arrConfig = Deflate(Encoding.UTF8.GetBytes(strXml));
            byte[] arrFile = Deflate(Encoding.UTF8.GetBytes("outside"));
            string strPackage = Path.GetTempFileName();
            MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write(8u);
            // Each length is stored XORed with 1024: a deflated config of 300 bytes, for example,
            // is written as 300 ^ 1024 = 1324.
            writer.Write((uint)arrConfig.Length ^ 1024);
            writer.Write((uint)arrFile.Length ^ 1024);
            writer.Write(arrConfig);
            writer.Write(arrFile);
            // The checksum is computed over everything written so far and is valid, so the refusal
            // can only come from the file name.
            writer.Write(new Crc32().ComputeChecksum(ms.ToArray()));
            File.WriteAllBytes(strPackage, ms.ToArray());

            Assert.False(new CUpdateFile().Open(strPackage));
            File.Delete(strPackage);
        }

        private static byte[] Deflate(byte[] arrData)
        {
            MemoryStream ms = new MemoryStream();
            // leaveOpen keeps ms usable after the DeflateStream is disposed, and disposing flushes
            // the last compressed block before ToArray reads it.
            using (DeflateStream deflate = new DeflateStream(ms, CompressionMode.Compress, true))
            {
                deflate.Write(arrData, 0, arrData.Length);
            }
            return ms.ToArray();
        }
    }
}
