/*
 * Packs a set of dictionary files into one update file and unpacks and installs them again.
 * ParseFileList builds an XML description of the files, deflates it and every file, and keeps the
 * compressed sizes in m_Header and the compressed data in m_Body. Save then writes the header, the
 * body and a trailing CRC32. Open and UnzipUpdateFile check that CRC, inflate the XML into
 * m_FileList and rebuild m_Body. ExtractFiles writes each file into a temporary folder, and
 * InstallUpdates passes each extracted file to one of two caller-supplied delegates.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;

namespace ObtaRen
{
    /// <summary>
    /// Holds state across calls, so each instance is used either for building (ParseFileList then
    /// Save) or for installing (Open then InstallUpdates).
    /// </summary>
    class CUpdateFile
    {   
        // Методы-делегаты для установки обновлений
        public delegate bool CopyFileInvoker(string FilePath, string Direction, DateTime LastModified, object pEvent);
        /// <summary>
        /// InstallUpdates calls the import delegate for entries marked Imported and passes it the
        /// whole SFileInfo. Every other entry goes to the copy delegate with only its direction and
        /// modification time.
        /// </summary>
        public delegate bool ImportDictionaryInvoker(string FilePath, SFileInfo Info, object pData);
        
        /// <summary>
        /// Despite the name, these are compressed lengths. Index 0 holds the length of the XML
        /// description, and index i holds the length of the i-th file, in the same order as
        /// m_FileList.
        /// </summary>
        private Array m_Header; // Массив смещений
        /// <summary>
        /// Holds only the compressed file blocks back to back, without the XML block. Reading it in
        /// header order gives each file.
        /// </summary>
        private MemoryStream m_Body; // Содержимое обновления
        /// <summary>
        /// Holds SFileInfo items parsed from the XML description.
        /// </summary>
        private Array m_FileList; // Список обновляемых файлов
        /// <summary>
        /// Full paths of the extracted temporary files, indexed like m_FileList.
        /// </summary>
        private String[] m_Files;

        /// <summary>
        /// Every header length is XORed with this value when written and read, so both sides must
        /// use the same constant.
        /// </summary>
        private const int XOR_VAL = 1024;
        /// <summary>
        /// The first field of the file holds the header size in bytes. Dividing it by this value
        /// gives the entry count.
        /// </summary>
        private const uint FIELD_SIZE = 4; // Размер поля смещения
        private const string ROOT_NAME = "Dictionaries";
        private const string DICT_TAG = "Dictionary";
        private const string DICT_FILENAME_FIELD = "Filename";
        private const string DICT_LASTMODIFIED_FIELD = "LastModified";
        private const string DICT_FILETYPE_FIELD = "Type";
        private const string DICT_DIRECTION_FIELD = "DirID";
        private const string LOCALES_TAG = "Locales";
        private const string LOCALE_TAG = "Locale";
        private const string LOCALE_LANGID_FIELD = "ID";
        private const string LOCALE_NAMEDICT_FIELD = "Name";
        private const string LOCALE_DISCR_FIELD = "Desc";
        private const string LOCALE_COPYRIGHT_FIELD = "Copyright";
        private string m_TempDir;
        private CopyFileInvoker m_fCopyFile;
        private ImportDictionaryInvoker m_fImportDict;

        // Деструктор: удаление временной папки при выходе из программы (или форсмажоре)
        ~CUpdateFile()
        {
            // m_TempDir is set only by ExtractFiles, so before that no folder is removed. Errors
            // are swallowed because a finalizer must not throw.
            if (m_TempDir != "" && Directory.Exists(m_TempDir))
            {
                try
                {
                    Directory.Delete(m_TempDir, true);
                }
                catch
                {
                }
            }
        }

        // Аксессоры к свойствам
        public CopyFileInvoker CopyFileFunct { set { m_fCopyFile = value; } }
        public ImportDictionaryInvoker ImportDictFunct { set { m_fImportDict = value; } }
        public Array FileList { get { return m_FileList; } }
        public String[] Files { get { return m_Files; } }

        // Конструктор
        public CUpdateFile()
        {
        }

        // Публичные методы ////////////////////////////////////////////////////////
        public bool ParseFileList(Dictionary<string, SFileInfo> FileList)
        {
            // Returns false on any failure, including a missing source file, so m_Header and
            // m_Body may then be partly built.
            bool bRetVal = false;

            try
            {                
                string strConfigFile = "";
                // The dictionary keys are source file paths. CreateConfigFile and the loop below
                // enumerate the same unchanged dictionary, so XML entries and compressed blocks
                // come out in the same order.
                if (CreateConfigFile(ref strConfigFile, FileList))
                {
                    int i = 0;
                    byte[] arrConfigFile = Encoding.UTF8.GetBytes(strConfigFile);
                    MemoryStream ms_Config = new MemoryStream(arrConfigFile.Length);
                    // leaveOpen is true so that closing the deflater flushes all compressed bytes
                    // while ms_Config stays readable for the copy below.
                    DeflateStream deflate_stream = new DeflateStream(ms_Config, CompressionMode.Compress, true);
                    deflate_stream.Write(arrConfigFile, 0, arrConfigFile.Length);
                    deflate_stream.Close();
                    
                    // Пошла запись смещений        
                    m_Body = new MemoryStream();
                    // GetBuffer can be larger than the data, so only Length bytes are copied.
                    m_Body.Write(ms_Config.GetBuffer(), 0, (int)ms_Config.Length);
                    // One slot per file plus slot 0 for the XML block. For example, two files give
                    // three slots.
                    m_Header = Array.CreateInstance(typeof(uint), FileList.Count + 1);
                    m_Header.SetValue((uint)ms_Config.Length, i);

                    foreach (KeyValuePair<string, SFileInfo> fi in FileList)
                    {
                        i++;
                        // The whole file is read into memory and compressed separately, so each
                        // body block can later be inflated on its own.
                        FileStream fs = new FileStream(fi.Key, FileMode.Open, FileAccess.Read);
                        byte[] arrFile = new byte[fs.Length];
                        fs.Read(arrFile, 0, arrFile.Length);
                        MemoryStream ms = new MemoryStream((int)fs.Length);
                        fs.Close();
                        deflate_stream = new DeflateStream(ms, CompressionMode.Compress, true);
                        deflate_stream.Write(arrFile, 0, arrFile.Length);
                        deflate_stream.Close();
                        // This is the compressed size, taken after Close has flushed the deflater.
                        m_Header.SetValue((uint)ms.Length, i); // Массив смещений
                        m_Body.Write(ms.ToArray(), 0, (int)ms.Length);
                        ms.Close();
                    }
                    bRetVal = true;
                }
            }
            catch (FileNotFoundException) {}
            catch {}
            
            // On success, m_Header and m_Body are ready for Save.
            return bRetVal;
        }
        /// <summary>
        /// Requires a successful ParseFileList. The layout is a uint header size (4 × entries),
        /// each XORed length, the body, then a CRC32 of everything before it. For example, lengths
        /// {200, 1000, 500} are written as 12, 1224, 2024 and 1524.
        /// </summary>
        public bool Save(string FileName)
        {
            bool bRetVal = false;
            try
            {
                Crc32 crc = new Crc32();
                FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                BinaryWriter bw = new BinaryWriter(fs);                

                // Записываем смещения файлов обновления
                bw.Write((uint)(FIELD_SIZE * m_Header.Length));
                // Each length is stored XORed with XOR_VAL; the reader applies the same XOR to
                // restore it.
                foreach (uint offset in m_Header)
                {
                    bw.Write(offset ^ XOR_VAL);
                }
                // Записываем содержимое файла обновления
                bw.Write(m_Body.GetBuffer());

                // Получаем CRC файла
                byte[] arrFile = new byte[bw.BaseStream.Length];
                // The whole written stream is read back to checksum it. After the read, the
                // position sits at the end, so the CRC is appended after the body.
                bw.BaseStream.Position = 0;
                bw.BaseStream.Read(arrFile, 0, (int)bw.BaseStream.Length);
                uint CRC = crc.ComputeChecksum(arrFile);

                // UnzipUpdateFile treats the last four bytes as this value.
                bw.Write(CRC);                
                bw.Close();
                fs.Close();            
                bRetVal = true;
            }
            catch (DirectoryNotFoundException) {}
            catch (IOException) {}
            catch {}

            return bRetVal;
        }
        /// <summary>
        /// Any error, including a failed checksum, yields false. The error text from
        /// UnzipUpdateFile is discarded here.
        /// </summary>
        public bool Open(string strFileName)
        {
            bool bRetVal = false;
            try
            {
                FileStream fs = new FileStream(strFileName, FileMode.Open, FileAccess.Read);
                BinaryReader br = new BinaryReader(fs);                

                string strError;
                bRetVal = UnzipUpdateFile(br, out strError);

                fs.Close();
            }
            catch { }

            return bRetVal;
        }
        /// <summary>
        /// Reads the layout written by Save from the start of the stream. ErrorDescription is set
        /// to the exception message when something throws.
        /// </summary>
        public bool UnzipUpdateFile(BinaryReader brFile, out string ErrorDescription)
        {
            bool bRetVal = false;

            try
            {
                ErrorDescription = "";
                // The last four bytes are the CRC, so the checksum covers everything before them.
                long lFilesLen = brFile.BaseStream.Length - 4; // Отняли crc32
                m_Body = new MemoryStream();

                // Перходим в конец файла и проверяем контрольную сумму
                brFile.BaseStream.Position = lFilesLen;
                // The stored checksum is compared against one computed over the rest of the
                // stream. If they differ, nothing is parsed and the result stays false.
                uint CRCBuffer = brFile.ReadUInt32();
                byte[] arrBuff = new byte[lFilesLen];
                brFile.BaseStream.Position = 0;
                brFile.BaseStream.Read(arrBuff, 0, (int)lFilesLen);
                Crc32 crc = new Crc32();
                uint crc32 = crc.ComputeChecksum(arrBuff);

                if (crc32 == CRCBuffer)
                {                    
                    // На начало файла   
                    brFile.BaseStream.Position = 0;
                    // The first field gives the header size in bytes. For example, 12 / 4 = 3
                    // entries: the XML block plus two files.
                    uint FilesCount = brFile.ReadUInt32() / FIELD_SIZE;
                    int Offset = 0;

                    // Загоняем смещения в массив                    
                    m_Header = Array.CreateInstance(typeof(uint), FilesCount);
                    for (int i = 0; i < FilesCount; i++)
                    {
                        uint Val = brFile.ReadUInt32() ^ XOR_VAL;
                        m_Header.SetValue(Val, i);
                        // Offset adds up only the file lengths, skipping slot 0. With lengths
                        // {200, 1000, 500}, Offset becomes 1500, the size of all file blocks
                        // together.
                        Offset += (i > 0 ? (int)Val : 0);
                    }

                    int iConfigFileLen = Convert.ToInt32(m_Header.GetValue(0));
                    // The stream now sits just after the header, where the compressed XML block
                    // starts.
                    MemoryStream msConfig = new MemoryStream(brFile.ReadBytes(iConfigFileLen));
                    DeflateStream dstreamConfig = new DeflateStream(msConfig, CompressionMode.Decompress);
                    StringBuilder strXmlConfig = new StringBuilder();
                    ReadAllBytesFromStream(dstreamConfig, strXmlConfig);
                    dstreamConfig.Close();
                    // The file blocks follow the XML block directly, so they are read only after
                    // it has been consumed.
                    if (ParseConfigFile(strXmlConfig.ToString()))
                    {
                        m_Body.Write(brFile.ReadBytes(Offset), 0, Offset);   
                    }
                    
                    // ExtractFiles is reached even when the XML parse result is false.
                    bRetVal = ExtractFiles();
                }
            }
            catch (Exception ex)
            {
                // The exception is both reported to the caller and logged.
                ErrorDescription = ex.Message;
                CPromtWebFeatures.Logging(ex);
            }
            return bRetVal;
        }
        /// <summary>
        /// Requires that Open succeeded and that both delegates are set. It stops at the first
        /// delegate that returns false and returns that result. With no entries, it returns false.
        /// </summary>
        public bool InstallUpdates(object pData)
        {
            bool bRetVal = false;

            try
            {
                for (int i = 0; i < m_FileList.Length; i++)
                {
                    SFileInfo fi = (SFileInfo)m_FileList.GetValue(i);
                    // m_Files[i] and m_FileList[i] describe the same entry, because ExtractFiles
                    // fills both in one loop.
                    bRetVal = !fi.Imported ?
                        m_fCopyFile(m_Files[i], fi.Direction, fi.LastModified, pData) :
                        m_fImportDict(m_Files[i], fi, pData);

                    if (!bRetVal)
                    {
                        break;
                    }
                }
            }
            catch (IOException ex)
            {
                // On an I/O failure, the temporary folder with all extracted files is removed.
                Directory.Delete(m_TempDir, true);
                CPromtWebFeatures.Logging(ex);
            }
            catch (Exception ex)
            {
                CPromtWebFeatures.Logging(ex);
            }

            return bRetVal;
        }

        // Внутренние методы ///////////////////////////////////////////////////////        
        private bool ExtractFiles()
        {
            bool bRetVal = false;
            // The same fixed folder is used on every run, so an earlier run's leftovers are
            // cleared first.
            m_TempDir = Path.GetTempPath() + "InstallDictDir";

            try
            {
                // Создаем временную папку
                if (!Directory.Exists(m_TempDir))
                {
                    Directory.CreateDirectory(m_TempDir);
                }
                else
                {
                    // Only files directly inside the folder are deleted. This matters because the
                    // files below are created with FileMode.CreateNew, which fails if a file
                    // already exists.
                    String[] strFiles = Directory.GetFiles(m_TempDir);
                    foreach (String strFile in strFiles)
                    {
                        File.Delete(strFile);
                    }
                }

                // Body blocks are read in sequence from the start, so each length from m_Header[i
                // + 1] moves the stream to the next block.
                m_Body.Position = 0;
                m_Files = new string[m_FileList.Length];
                for (int i = 0; i < m_FileList.Length; i++)
                {
                    SFileInfo fi = (SFileInfo)m_FileList.GetValue(i);

                    String strTempFile = String.Format("{0}\\{1}", m_TempDir, fi.FileName);
                    String strTempDirFull = Path.GetFullPath(m_TempDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    // The name comes from the update's XML. The combined path must resolve inside
                    // the temporary folder, so a name such as "..\x" is rejected and extraction
                    // stops with false.
                    if (!Path.GetFullPath(strTempFile).StartsWith(strTempDirFull, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Invalid file name in update: " + fi.FileName);
                    }
                    // Slot 0 is the XML block, so file i uses slot i + 1.
                    int FileLen = Convert.ToInt32(m_Header.GetValue(i + 1));
                    byte[] arrFile = new byte[FileLen];
                    m_Body.Read(arrFile, 0, FileLen);
                    MemoryStream ms = new MemoryStream(arrFile);
                    DeflateStream deflate_stream = new DeflateStream(ms, CompressionMode.Decompress);
                    // CreateNew fails if the same file name appears twice in one update; the
                    // IOException handler then deletes the folder.
                    using (FileStream fs = new FileStream(strTempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        ReadAllBytesFromStream(deflate_stream, fs);
                    }
                    deflate_stream.Close();
                    m_Files.SetValue(strTempFile, i);
                }
                bRetVal = true;
            }
            catch (IOException ex)
            {
                // The partly filled folder is deleted so no incomplete set of files remains.
                Directory.Delete(m_TempDir, true);
                CPromtWebFeatures.Logging(ex);
            }
            catch (Exception ex)
            {
                CPromtWebFeatures.Logging(ex);
            }

            return bRetVal;
        }
        /// <summary>
        /// Copies the stream in 1024-byte chunks until Read returns 0, and returns the number of
        /// bytes copied.
        /// </summary>
        private static int ReadAllBytesFromStream(Stream inStream, Stream outStream)
        {
            int total = 0;

            byte[] buffer = new byte[1024];
            while (true)
            {
                int bytesRead = inStream.Read(buffer, 0, 1024);
                if (bytesRead == 0)
                    break;

                outStream.Write(buffer, 0, bytesRead);
                total += bytesRead;
            }

            return total;
        }
        private static int ReadAllBytesFromStream(Stream inStream, StringBuilder outText)
        {
            int total = 0;
            // The Decoder carries a UTF-8 sequence that is split across two 1024-byte reads into
            // the next call, so such characters are not corrupted. The char buffer is sized for
            // the largest possible output of one chunk.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(1024)];
            while (true)
            {
                byte[] buffer = new byte[1024];
                int bytesRead = inStream.Read(buffer, 0, 1024);
                if (bytesRead == 0)
                    break;

                // GetChars returns how many characters were produced, and only those are appended.
                outText.Append(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
                total += bytesRead;
            }

            return total;
        }
        /// <summary>
        /// Builds a Dictionaries root with one Dictionary element per entry, in dictionary order.
        /// Only an ArgumentException is turned into false; other exceptions reach ParseFileList's
        /// handler.
        /// </summary>
        private bool CreateConfigFile(ref string strXml, Dictionary<string, SFileInfo> FileList)
        {
            bool bRetVal = false;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode baseNode = xmlDoc.CreateNode(XmlNodeType.Element, ROOT_NAME, null);
                xmlDoc.AppendChild(baseNode);
                foreach (KeyValuePair<string, SFileInfo> fi in FileList)
                {
                    XmlNode rootNode = xmlDoc.CreateNode(XmlNodeType.Element, DICT_TAG, null);
                    XmlNode insertedNode = xmlDoc.DocumentElement.AppendChild(rootNode);

                    XmlElement element = xmlDoc.CreateElement(DICT_FILENAME_FIELD);
                    // Only the file name is stored, without its folder. ExtractFiles later joins
                    // it to the temporary folder.
                    element.InnerText = Path.GetFileName(fi.Key);
                    insertedNode.AppendChild(element);
                    element = xmlDoc.CreateElement(DICT_FILETYPE_FIELD);
                    // ParseConfigFile treats exactly "1" as imported.
                    element.InnerText = fi.Value.Imported ? "1" : "0";
                    insertedNode.AppendChild(element);
                    element = xmlDoc.CreateElement(DICT_DIRECTION_FIELD);
                    if (fi.Value.Direction != null)
                    {
                        element.InnerText = fi.Value.Direction;
                    }
                    insertedNode.AppendChild(element);
                    if (!fi.Value.Imported)
                    {
                        element = xmlDoc.CreateElement(DICT_LASTMODIFIED_FIELD);
                        // The same culture object is used here and in ParseConfigFile, so the date
                        // text round-trips.
                        element.InnerText = fi.Value.LastModified.ToString(new CultureInfo(1049));
                        insertedNode.AppendChild(element);
                    }
                    element = xmlDoc.CreateElement(LOCALES_TAG);
                    insertedNode.AppendChild(element);
                    if (fi.Value.LocaleInf != null)
                    {
                        // The Locales element was just appended, so LastChild refers to it.
                        XmlNode node = insertedNode.LastChild;

                        foreach (SDictLocaleInfo dli in fi.Value.LocaleInf)
                        {
                            XmlElement child = xmlDoc.CreateElement(LOCALE_TAG);
                            XmlAttribute attr = xmlDoc.CreateAttribute(LOCALE_LANGID_FIELD);
                            attr.Value = dli.ID;
                            child.Attributes.Append(attr);
                            attr = xmlDoc.CreateAttribute(LOCALE_NAMEDICT_FIELD);
                            attr.Value = dli.Name;
                            child.Attributes.Append(attr);
                            attr = xmlDoc.CreateAttribute(LOCALE_COPYRIGHT_FIELD);
                            attr.Value = dli.Copyright;
                            child.Attributes.Append(attr);
                            attr = xmlDoc.CreateAttribute(LOCALE_DISCR_FIELD);
                            attr.Value = dli.Description;
                            child.Attributes.Append(attr);
                            node.AppendChild(child);
                        }
                    }
                }
                strXml = xmlDoc.InnerXml;
                bRetVal = true;
            }
            catch (ArgumentException) {}
            
            return bRetVal;
        }
        /// <summary>
        /// Fills m_FileList from the XML in document order, matching the order of the body blocks.
        /// Malformed XML or a missing element makes this throw, which UnzipUpdateFile catches.
        /// </summary>
        private bool ParseConfigFile(String strConfigFile)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(strConfigFile);
            if (xmlDoc.DocumentElement.HasChildNodes)
            {                
                // The size is the count of all child nodes of the root.
                m_FileList = Array.CreateInstance(typeof(SFileInfo), xmlDoc.DocumentElement.ChildNodes.Count);
                int i = 0;
                string LocaleXPath = String.Format("{0}/{1}", LOCALES_TAG, LOCALE_TAG); 
                foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
                {
                    SFileInfo fi = new SFileInfo();
                    fi.FileName = node.SelectSingleNode(DICT_FILENAME_FIELD).InnerText;
                    fi.Imported = node.SelectSingleNode(DICT_FILETYPE_FIELD).InnerText == "1";
                    fi.Direction = node.SelectSingleNode(DICT_DIRECTION_FIELD).InnerText;
                    // Locale data is read only for imported entries, and LastModified only for the
                    // others, which mirrors what the copy and import delegates receive.
                    if (fi.Imported)
                    {
                        int j = 0;
                        foreach (XmlNode Locales in node.SelectNodes(LocaleXPath))
                        {
                            SDictLocaleInfo dli = new SDictLocaleInfo();
                            dli.ID = Locales.Attributes[LOCALE_LANGID_FIELD].Value;
                            dli.Name = Locales.Attributes[LOCALE_NAMEDICT_FIELD].Value;
                            dli.Copyright = Locales.Attributes[LOCALE_COPYRIGHT_FIELD].Value;
                            dli.Description = Locales.Attributes[LOCALE_DISCR_FIELD].Value;

                            if (fi.LocaleInf == null)
                            {
                                // The array is sized on the first locale by counting the matches
                                // again. Entries without locales keep LocaleInf as null.
                                fi.LocaleInf = new SDictLocaleInfo[node.SelectNodes(LocaleXPath).Count];
                            }

                            fi.LocaleInf.SetValue(dli, j++);
                        }
                    }
                    else
                    {
                        // The date is parsed with the same culture used in CreateConfigFile.
                        fi.LastModified = DateTime.Parse(node.SelectSingleNode(DICT_LASTMODIFIED_FIELD).InnerText, new CultureInfo(1049));
                    }
                    m_FileList.SetValue(fi, i++);
                }
            }
            // The result is always true; failures surface as exceptions instead.
            return true;
        }
    }
}
