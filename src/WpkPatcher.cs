/*
 * Builds and reads .wpk patch packages and applies them to mpk archives. CreatePatch packs a
 * folder into four parts: header strings, an image block, a file table with offset placeholders,
 * and gzip-compressed blobs written after the table, each placeholder being patched once its
 * blob's position is known. LoadPatch reads the header, image positions and table, and keeps the
 * file stream open. Geticon, Getlogo and GetFile then seek into that stream on demand, so
 * LoadPatch must run before them. MPK替换_自wpk either replaces whole mpk files or rebuilds an mpk
 * with matching entries swapped in, keeping the first original as _bak.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace 汉化补丁安装程序
{
    class WpkPatcher
    {
        /// <summary>
        /// These header strings are filled by CreatePatch from config.txt or by LoadPatch from the
        /// package, and MainWindow reads them for display.
        /// </summary>
        public string 补丁名;
        public string 版本;
        public string 游戏;
        public string 说明;
        public string 存档位置;
        public string 帖子;

        /// <summary>
        /// A table entry. 类型 1 replaces a whole mpk with 替换MPK文件名; 类型 0 swaps entries inside an
        /// existing mpk using files from 导入目录. 偏移 is the blob position after loading, and seek is
        /// the placeholder position while writing.
        /// </summary>
        private struct wpk_file_t
        {
            public string 目标文件名;
            public string 导入目录;
            public int 类型;    // 0:目录 1:文件
            public int 偏移;
            public int 子文件数;
            public wpk_m_file_t[] 子文件;
            public string 替换MPK文件名;
            public int seek;
        }

        /// <summary>
        /// A single file under a 类型 0 entry, matched by 文件名 against the entry names inside the
        /// target mpk.
        /// </summary>
        private struct wpk_m_file_t
        {
            public int 偏移;
            public string 文件名;
            public string 导入文件名;
            public int seek;
        }

        /// <summary>
        /// Returns 1 when config.txt, icon.png or logo.png is missing. Otherwise it returns 0 after
        /// writing the package beside the folder; for example, D:\p\mypatch gives D:\p\mypatch.wpk.
        /// </summary>
        public int CreatePatch(string 文件目录)
        {
            Console.WriteLine("----------------------------------------------------");
            Console.WriteLine("配置文件：" + 文件目录 + @"\config.txt");
            if (!File.Exists(文件目录 + @"\config.txt"))
            {
                Console.Write("  未找到");
                return 1;
            }
            FileStream read1;
            read1 = new FileStream(文件目录 + @"\config.txt", FileMode.Open, FileAccess.Read);
            StreamReader reader1 = new StreamReader(read1);

            string wpk路径 = Path.GetDirectoryName(文件目录) + @"\" + Path.GetFileNameWithoutExtension(文件目录) + ".wpk";
            // The first six lines fill 补丁名, 版本, 游戏, 说明, 存档位置 and 帖子 in that order. A shorter file
            // leaves the later fields null.
            补丁名 = reader1.ReadLine();
            版本 = reader1.ReadLine();
            游戏 = reader1.ReadLine();
            说明 = reader1.ReadLine();
            存档位置 = reader1.ReadLine();
            帖子 = reader1.ReadLine();

            reader1.Close(); read1.Close();

            Console.WriteLine("游    戏：{0}\n补 丁 名：{1}\n版    本：{2}\n文件目录：{3}\n保 存 到：{4}",
            游戏, 补丁名, 版本, 文件目录, wpk路径);

            Console.WriteLine("----------------------------------------------------");

            p_icon = 文件目录 + @"\icon.png";
            p_logo = 文件目录 + @"\logo.png";
            Console.WriteLine("图标文件：" + p_icon);
            if (!File.Exists(p_icon))
            {
                Console.Write("  未找到");
                return 1;
            }

            Console.WriteLine("LOGO文件：" + p_logo);
            if (!File.Exists(p_logo))
            {
                Console.Write("  未找到");
                return 1;
            }

            Console.WriteLine("----------------------------------------------------");

            int i, j;
            string[] f;
            // Only top-level entries count: .mpk files become 类型 1 and folders without an
            // extension become 类型 0, while config.txt, the PNGs and anything else are ignored. The
            // first pass only sizes 补丁文件, so both passes must apply the same tests.
            f = Directory.GetFileSystemEntries(文件目录);
            补丁数 = 0;
            for (i = 0; i < f.Length; i++)
            {
                string a = Path.GetFileName(f[i]);
                if (Path.GetExtension(a).ToLower() == ".mpk") { 补丁数++; }
                else if (Path.GetExtension(a) == "" && Directory.Exists(f[i]))
                {
                    补丁数++;
                }
            }
            j = 0;
            补丁文件 = new wpk_file_t[补丁数];
            for (i = 0; i < f.Length; i++)
            {
                if (Directory.Exists(f[i]) || File.Exists(f[i]))
                {
                    string a = Path.GetFileName(f[i]);
                    if (Path.GetExtension(a).ToLower() == ".mpk")
                    {
                        补丁文件[j].类型 = 1;
                        补丁文件[j].替换MPK文件名 = f[i];
                        补丁文件[j].目标文件名 = Path.GetFileName(f[i]);
                        Console.WriteLine("\n{0} 替换文件[{1}]：{2} -->> {3}", 补丁文件[j].类型, j + 1, 补丁文件[j].替换MPK文件名, 补丁文件[j].目标文件名);
                        总子文件数++;

                        j++;
                        continue;
                    }
                    else if (Path.GetExtension(a) == "" && Directory.Exists(f[i]))
                    {
                        补丁文件[j].类型 = 0;
                        补丁文件[j].目标文件名 = a + ".mpk";
                        补丁文件[j].导入目录 = f[i];
                        Console.WriteLine("\n{0} 导入文件[{1}]：{2} -->> {3}", 补丁文件[j].类型, j + 1, 补丁文件[j].导入目录, 补丁文件[j].目标文件名);

                        string[] f1;
                        // Only files directly inside the folder are packed; nested folders are not
                        // included.
                        f1 = Directory.GetFiles(补丁文件[j].导入目录);
                        补丁文件[j].子文件数 = f1.Length;
                        补丁文件[j].子文件 = new wpk_m_file_t[补丁文件[j].子文件数];
                        for (int ii = 0; ii < 补丁文件[j].子文件数; ii++)
                        {
                            if (File.Exists(f1[ii]))
                            {
                                补丁文件[j].子文件[ii].导入文件名 = f1[ii];
                                补丁文件[j].子文件[ii].文件名 = Path.GetFileName(f1[ii]);

                                Console.WriteLine("\t子文件[{0}]：{1} -->> {2}\\{3}", ii + 1, 补丁文件[j].子文件[ii].导入文件名, 补丁文件[j].目标文件名, 补丁文件[j].子文件[ii].文件名);
                                总子文件数++;
                            }
                        }

                        j++;
                    }
                }
            }


            Console.WriteLine("----------------------------------------------------");


            //写到文件
            FileStream write;
            BinaryWriter writer;

            write = new FileStream(wpk路径, FileMode.Create);
            writer = new BinaryWriter(write);

            // BinaryWriter writes strings with a length prefix, and 到字节 writes the count as 4
            // little-endian bytes. LoadPatch reads them back in exactly this order, which differs
            // from the config.txt order.
            writer.Write("WPK");
            writer.Write(到字节(补丁数));
            writer.Write(版本);
            writer.Write(游戏);
            writer.Write(补丁名);
            writer.Write(说明);
            writer.Write(存档位置);
            writer.Write(帖子);

            //data
            int 数据位置 = Math.Max(512, (int)write.Position);
            write.Seek(数据位置, SeekOrigin.Begin);

            byte[] bytes;
            // A placeholder for the file table position, overwritten once both images are written.
            writer.Write(到字节(0));
            bytes = 读入文件(p_icon);
            writer.Write(到字节(bytes.Length));
            writer.Write(bytes);
            writer.Write(到字节(0));
            bytes = 读入文件(p_logo);
            writer.Write(到字节(bytes.Length));
            writer.Write(bytes);
            // The block now holds the table-position int, the icon length, the icon bytes, a zero
            // int, the logo length, the logo bytes and a zero int. LoadPatch skips the icon length
            // + 4 to step over the icon and that zero.
            writer.Write(到字节(0));

            int 文件表位置 = (int)write.Position;
            write.Seek(数据位置, SeekOrigin.Begin);
            writer.Write(到字节(文件表位置));
            write.Seek(文件表位置, SeekOrigin.Begin);

            //文件表
            for (i = 0; i < 补丁数; i++)
            {
                writer.Write(到字节(补丁文件[i].类型));

                if (补丁文件[i].类型 == 1)
                {
                    // seek records where the offset placeholder sits so the data pass can fill it
                    // in. A 类型 1 record is type, offset, name and a zero int.
                    补丁文件[i].seek = (int)write.Position;
                    writer.Write(到字节(0));
                    writer.Write(补丁文件[i].目标文件名);
                    writer.Write(到字节(0));
                }
                else if (补丁文件[i].类型 == 0)
                {
                    // A 类型 0 record stores its child count in the slot a 类型 1 record uses for its
                    // offset. It is followed by one offset/name/zero record per child.
                    writer.Write(到字节(补丁文件[i].子文件数));
                    writer.Write(补丁文件[i].目标文件名);
                    writer.Write(到字节(0));

                    for (j = 0; j < 补丁文件[i].子文件数; j++)
                    {
                        补丁文件[i].子文件[j].seek = (int)write.Position;
                        writer.Write(到字节(0));
                        writer.Write(补丁文件[i].子文件[j].文件名);
                        writer.Write(到字节(0));
                    }
                }
            }

            // Blobs are appended after the table. For each one, its placeholder is overwritten
            // with 当前位置, then the writer seeks back to write a zero int, the gzip length and the
            // bytes.
            int 当前位置 = (int)write.Position;
            for (int ii = 0; ii < 补丁数; ii++)
            {
                if (补丁文件[ii].类型 == 1)
                {
                    write.Seek(补丁文件[ii].seek, SeekOrigin.Begin);
                    writer.Write(到字节(当前位置));

                    byte[] buff;
                    int size;
                    buff = Compress(读入文件(补丁文件[ii].替换MPK文件名));
                    size = buff.Length;

                    write.Seek(当前位置, SeekOrigin.Begin);
                    writer.Write(到字节(0));
                    writer.Write(到字节(size));
                    writer.Write(buff);
                    // Skips the 8 bytes of zero and length plus the data. For example, a 1000-byte
                    // blob at 4096 moves 当前位置 to 5104.
                    当前位置 = 当前位置 + 8 + size;
                    Console.WriteLine("添加替换文件：" + 补丁文件[ii].替换MPK文件名);
                }
                else if (补丁文件[ii].类型 == 0)
                {
                    for (j = 0; j < 补丁文件[ii].子文件数; j++)
                    {
                        write.Seek(补丁文件[ii].子文件[j].seek, SeekOrigin.Begin);
                        writer.Write(到字节(当前位置));

                        byte[] buff;
                        int size;
                        buff = Compress(读入文件(补丁文件[ii].子文件[j].导入文件名));
                        size = buff.Length;

                        write.Seek(当前位置, SeekOrigin.Begin);
                        writer.Write(到字节(0));
                        writer.Write(到字节(size));
                        writer.Write(buff);
                        当前位置 = 当前位置 + 8 + size;
                        Console.WriteLine("添加导入文件：" + 补丁文件[ii].子文件[j].导入文件名);
                    }
                }
            }

            //关闭文件流
            writer.Close();
            write.Close();

            Console.WriteLine("----------------------------------------------------");
            Console.WriteLine("完成\n输出至：" + wpk路径);
            return 0;
        }

        /// <summary>
        /// LoadPatch opens this stream and reader and leaves them open because Geticon, Getlogo and
        /// GetFile seek in them later. Closewpk releases both.
        /// </summary>
        private FileStream wpk文件;
        private BinaryReader wpk读取;
        private string p_icon;
        private string p_logo;
        private int 图标偏移, 图标长度;
        private int LOGO偏移, LOGO长度;
        private int 补丁数;

        private wpk_file_t[] 补丁文件;

        private int 总子文件数;

        /// <summary>
        /// Returns 1 if the first string is not "WPK", leaving the header fields as they were. On
        /// success, only the header, image positions and table are read; blob data stays on disk
        /// until GetFile asks for it.
        /// </summary>
        public int LoadPatch(string wpk文件名)
        {
            wpk文件 = new FileStream(wpk文件名, FileMode.Open, FileAccess.Read);
            wpk读取 = new BinaryReader(wpk文件);

            if (wpk读取.ReadString() != "WPK")
            {
                Console.WriteLine("文件格式错误");
                return 1;
            }
            补丁数 = wpk读取.ReadInt32();
            版本 = wpk读取.ReadString();
            游戏 = wpk读取.ReadString();
            补丁名 = wpk读取.ReadString();

            说明 = wpk读取.ReadString();
            存档位置 = wpk读取.ReadString();
            帖子 = wpk读取.ReadString();

            //data
            wpk文件.Seek(Math.Max(512, wpk文件.Position), SeekOrigin.Begin);

            int 文件表位置 = wpk读取.ReadInt32();


            图标长度 = wpk读取.ReadInt32();
            // 图标偏移 is the icon's first byte. Seeking 图标长度 + 4 lands on the logo length, past the
            // zero int that CreatePatch wrote after the icon.
            图标偏移 = (int)wpk文件.Position;
            wpk文件.Seek(图标长度 + 4, SeekOrigin.Current);

            LOGO长度 = wpk读取.ReadInt32();
            LOGO偏移 = (int)wpk文件.Position;

            //文件表
            wpk文件.Seek(文件表位置, SeekOrigin.Begin);

            // Each record mirrors CreatePatch, and its trailing zero int is read and discarded. A
            // 类型 other than 0 or 1 leaves its entry empty and does not advance the reader.
            补丁文件 = new wpk_file_t[补丁数];
            for (int i = 0; i < 补丁数; i++)
            {
                补丁文件[i].类型 = wpk读取.ReadInt32();

                if (补丁文件[i].类型 == 1)
                {
                    补丁文件[i].偏移 = wpk读取.ReadInt32();
                    补丁文件[i].目标文件名 = wpk读取.ReadString();
                    wpk读取.ReadInt32();
                }
                else if (补丁文件[i].类型 == 0)
                {
                    补丁文件[i].子文件数 = wpk读取.ReadInt32();
                    补丁文件[i].目标文件名 = wpk读取.ReadString();
                    wpk读取.ReadInt32();
                    补丁文件[i].子文件 = new wpk_m_file_t[补丁文件[i].子文件数];
                    for (int j = 0; j < 补丁文件[i].子文件数; j++)
                    {
                        补丁文件[i].子文件[j].偏移 = wpk读取.ReadInt32();
                        补丁文件[i].子文件[j].文件名 = wpk读取.ReadString();
                        wpk读取.ReadInt32();
                    }
                }
            }
            return 0;
        }

        public void Closewpk()
        {
            补丁文件 = null;
            wpk读取.Close();
            wpk文件.Close();
        }

        public byte[] Geticon()
        {
            wpk文件.Seek(图标偏移, SeekOrigin.Begin);
            // Reads straight from the open stream at the position LoadPatch recorded, so it needs
            // a successful LoadPatch first.
            byte[] readBytes = new byte[图标长度];
            wpk文件.Read(readBytes, 0, 图标长度);
            return readBytes;
        }

        public byte[] Getlogo()
        {
            wpk文件.Seek(LOGO偏移, SeekOrigin.Begin);
            byte[] readBytes = new byte[LOGO长度];
            wpk文件.Read(readBytes, 0, LOGO长度);
            return readBytes;
        }

        public string[] GetMpklist()
        {
            string[] list = new string[补丁数];
            for (int i = 0; i < 补丁数; i++)
            {
                list[i] = 补丁文件[i].目标文件名;
            }
            return list;
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively. Returns an empty array when nothing
        /// matches or when the entry is 类型 1.
        /// </summary>
        public string[] GetFilelist(string mpk文件名)
        {
            int i = -1;
            for (int ii = 0; ii < 补丁数; ii++)
            {
                if (补丁文件[ii].目标文件名 == mpk文件名)
                {
                    i = ii;
                    break;
                }
            }

            if (i == -1)
            {
                return new string[0];
            }

            if (补丁文件[i].类型 == 1)
            {
                return new string[0];
            }

            string[] list = new string[补丁文件[i].子文件数];
            for (int j = 0; j < 补丁文件[i].子文件数; j++)
            {
                list[j] = 补丁文件[i].子文件[j].文件名;
            }
            return list;
        }

        public byte[] GetFile(int mpk序号, int File序号 = 0)
        {
            // File序号 is ignored for 类型 1 entries. Each blob starts with a zero int followed by its
            // gzip length, so the bytes returned are the original file after decompression.
            if (补丁文件[mpk序号].类型 == 1)
            {
                wpk文件.Seek(补丁文件[mpk序号].偏移, SeekOrigin.Begin);
            }
            else if (补丁文件[mpk序号].类型 == 0)
            {
                wpk文件.Seek(补丁文件[mpk序号].子文件[File序号].偏移, SeekOrigin.Begin);
            }
            wpk读取.ReadInt32();
            int 大小 = wpk读取.ReadInt32();
            return Decompress(wpk读取.ReadBytes(大小));
        }

        /// <summary>
        /// Returns the index of the child whose name matches case-insensitively. Returns -1 for 类型
        /// 1 entries and when nothing matches. MPK替换_自wpk uses this to decide which mpk entries to
        /// replace.
        /// </summary>
        public int 是否存在(int mpk序号, string name)
        {
            if (补丁文件[mpk序号].类型 == 1)
            {
                return -1;
            }

            for (int i = 0; i < 补丁文件[mpk序号].子文件数; i++)
            {
                if (name.ToLower() == 补丁文件[mpk序号].子文件[i].文件名.ToLower())
                {
                    return i;
                }
            }
            return -1;
        }

        public int 取类型(int mpk序号)
        {
            return 补丁文件[mpk序号].类型;
        }

        /// <summary>
        /// Applies table entries from mpk序号 to the end. Each result is built in a .tmp file beside
        /// the target, and the target is renamed or deleted only afterwards, so an exception while
        /// building leaves the mpk itself unchanged.
        /// </summary>
        public void MPK替换_自wpk(string mpk目录, int mpk序号)
        {
            for (int i = mpk序号; i < 补丁数; i++)
            {
                string mpk文件名 = mpk目录 + @"\" + 补丁文件[i].目标文件名;
                string 备份文件名 = mpk目录 + @"\" + Path.GetFileNameWithoutExtension(补丁文件[i].目标文件名) + "_bak.mpk";
                string 临时文件名 = mpk文件名 + ".tmp";

                if (补丁文件[i].类型 == 1)
                {
                    写到文件(临时文件名, GetFile(i));
                }
                else if (补丁文件[i].类型 == 0)
                {
                    FileStream read = new FileStream(mpk文件名, FileMode.Open);
                    BinaryReader reader = new BinaryReader(read);
                    FileStream write = new FileStream(临时文件名, FileMode.Create);
                    BinaryWriter writer = new BinaryWriter(write);

                    //文件头
                    byte[] 文件头 = reader.ReadBytes(0x40);
                    writer.Write(文件头);
                    long 文件数 = BitConverter.ToInt64(文件头, 8);
                    // Data is repacked right after the record table. For example, 3 entries put
                    // the data at 0x40 + 3 × 0x100 = 0x340.
                    long 数据偏移 = 0x40 + 文件数 * 0x100;

                    //文件表与数据
                    for (long ii = 0; ii < 文件数; ii++)
                    {
                        // Each record is 4 + 4 + 8 + 8 + 8 + 0xE0 = 0x100 bytes: 压缩, id, 偏移, 大小,
                        // 原大小 and a NUL-padded 名称.
                        read.Seek(0x40 + ii * 0x100, SeekOrigin.Begin);
                        int 压缩 = reader.ReadInt32();
                        int id = reader.ReadInt32();
                        long 偏移 = reader.ReadInt64();
                        long 大小 = reader.ReadInt64();
                        long 原大小 = reader.ReadInt64();
                        byte[] 名称 = reader.ReadBytes(0xE0);

                        byte[] buff;
                        // The name is decoded as UTF-8 up to its first NUL. A match takes the
                        // package file, written with 压缩 = 0 and both sizes set to its length. Any
                        // other entry keeps its stored bytes and flags and only moves to a new
                        // offset.
                        int j = 是否存在(i, Encoding.UTF8.GetString(名称).Split('\0')[0]);
                        if (j >= 0)
                        {
                            buff = GetFile(i, j);
                            压缩 = 0;
                            大小 = buff.Length;
                            原大小 = buff.Length;
                        }
                        else
                        {
                            read.Seek(偏移, SeekOrigin.Begin);
                            buff = reader.ReadBytes((int)大小);
                        }

                        write.Seek(0x40 + ii * 0x100, SeekOrigin.Begin);
                        writer.Write(压缩);
                        writer.Write(id);
                        writer.Write(数据偏移);
                        writer.Write(大小);
                        writer.Write(原大小);
                        writer.Write(名称);

                        write.Seek(数据偏移, SeekOrigin.Begin);
                        writer.Write(buff);
                        // Entries are packed back to back in record order, so every offset is
                        // recomputed rather than copied.
                        数据偏移 = 数据偏移 + 大小;
                    }

                    writer.Close(); write.Close();
                    reader.Close(); read.Close();
                }

                //备份原文件
                if (!File.Exists(备份文件名))
                {
                    File.Move(mpk文件名, 备份文件名);
                }
                else
                {
                    File.Delete(mpk文件名);
                }
                // File.Move fails if the destination exists, which is why the target is always
                // moved away or deleted first.
                File.Move(临时文件名, mpk文件名);
            }
        }

        /// <summary>
        /// Uses the same little-endian order as BinaryWriter.Write(int). For example, 512 becomes
        /// 00 02 00 00 and -1 becomes FF FF FF FF.
        /// </summary>
        private static byte[] 到字节(int m)
        {
            byte[] T = new byte[4];
            T[0] = (byte)(m & 0xff);
            T[1] = (byte)((m >> 8) & 0xff);
            T[2] = (byte)((m >> 16) & 0xff);
            T[3] = (byte)((m >> 24) & 0xff);
            return T;
        }
        private static byte[] 读入文件(string 文件名)
        {
            FileStream read = new FileStream(文件名, FileMode.Open, FileAccess.Read);
            // The whole file is loaded into one array, so its length must fit in an int.
            byte[] readBytes = new byte[(int)read.Length];
            read.Read(readBytes, 0, (int)read.Length);
            read.Close();
            return readBytes;
        }

        public void 写到文件(string 文件名, byte[] buff)
        {
            FileStream write = new FileStream(文件名, FileMode.Create);
            write.Write(buff, 0, buff.Length);
            write.Close();
        }

        public static byte[] Compress(byte[] inputBytes)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                // leaveOpen is true so outStream survives the GZipStream. Close comes before
                // ToArray because the gzip trailer is written only when the compressor closes.
                using (GZipStream tinyStream = new GZipStream(outStream, CompressionMode.Compress, true))
                {
                    tinyStream.Write(inputBytes, 0, inputBytes.Length);
                    tinyStream.Close();

                    return outStream.ToArray();
                }
            }
        }

        public static byte[] Decompress(byte[] inputBytes)
        {
            using (MemoryStream inputStream = new MemoryStream(inputBytes))
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    // The output stream grows as needed. Input that is not valid gzip data throws
                    // here.
                    using (GZipStream bigStream = new GZipStream(inputStream, CompressionMode.Decompress))
                    {
                        bigStream.CopyTo(outStream);
                        bigStream.Close();

                        return outStream.ToArray();
                    }
                }
            }
        }
    }
}
