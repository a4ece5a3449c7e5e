/*
 * Exercises WpkPatcher end to end inside a fresh temporary directory. Helpers write MPK 2.0
 * archives to act as a game's USRDIR, build a patch directory and pack it with CreatePatch, then
 * load and install the resulting .wpk. Archives are read back as "flag id stored original
 * name=data" strings, so each test can compare every table field. After an install, the tests also
 * check the backups and that no .tmp files are left behind.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Xunit;

namespace 汉化补丁安装程序
{
    public class WpkPatcherTests : System.IDisposable
    {
        /// <summary>
        /// Random directory per instance; xUnit builds one instance per test, so each test gets its
        /// own tree, which Dispose deletes recursively.
        /// </summary>
        private readonly string 根目录 = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private string USRDIR => Path.Combine(根目录, "USRDIR");
        // 长说明使文件头超过 512 字节
        private static readonly string 说明 = @"说明\n第二行" + new string('长', 200);

        public void Dispose() => Directory.Delete(根目录, true);

        // MPK 2.0：每个条目的数据为 前缀+名称，压缩标志 1，原大小为存储大小的两倍
        private static void 写MPK(string 文件名, string 前缀, params string[] 名称)
        {
            using (BinaryWriter writer = new BinaryWriter(new FileStream(文件名, FileMode.Create)))
            {
                writer.Write(Encoding.ASCII.GetBytes("MPK\0"));
                writer.Write((ushort)0); writer.Write((ushort)2); writer.Write((long)名称.Length);
                // Data follows the table: 0x40 header plus 0x100 per entry, so three entries put
                // the first data at 0x340.
                long 偏移 = 0x40 + 名称.Length * 0x100;
                for (int i = 0; i < 名称.Length; i++)
                {
                    writer.BaseStream.Seek(0x40 + i * 0x100, SeekOrigin.Begin);
                    byte[] 名 = new byte[0xE0];
                    Encoding.UTF8.GetBytes(名称[i]).CopyTo(名, 0);
                    long 大小 = Encoding.UTF8.GetByteCount(前缀 + 名称[i]);
                    // Each row is 4+4+8+8+8+0xE0 = 0x100 bytes: flag 1, id 100+i, offset, stored
                    // size, original size. For example, "旧b.txt" is 3+5 = 8 bytes, recorded as 8
                    // stored and 16 original.
                    writer.Write(1); writer.Write(100 + i); writer.Write(偏移); writer.Write(大小); writer.Write(大小 * 2); writer.Write(名);
                    // Writes data at the running offset; the next iteration seeks back to its own
                    // table row.
                    writer.BaseStream.Seek(偏移, SeekOrigin.Begin);
                    writer.Write(Encoding.UTF8.GetBytes(前缀 + 名称[i]));
                    偏移 += 大小;
                }
            }
        }

        // 每个条目：压缩标志 id 存储大小 原大小 名称=数据
        private static List<string> 读MPK(string 文件名)
        {
            List<string> 条目 = new List<string>();
            using (BinaryReader reader = new BinaryReader(new FileStream(文件名, FileMode.Open)))
            {
                // Skips the magic and two ushort version fields to the int64 entry count.
                reader.BaseStream.Seek(8, SeekOrigin.Begin);
                long 文件数 = reader.ReadInt64();
                for (int i = 0; i < 文件数; i++)
                {
                    reader.BaseStream.Seek(0x40 + i * 0x100, SeekOrigin.Begin);
                    string 表项 = reader.ReadInt32() + " " + reader.ReadInt32() + " ";
                    long 偏移 = reader.ReadInt64(), 大小 = reader.ReadInt64();
                    表项 += 大小 + " " + reader.ReadInt64() + " " + Encoding.UTF8.GetString(reader.ReadBytes(0xE0)).TrimEnd('\0');
                    reader.BaseStream.Seek(偏移, SeekOrigin.Begin);
                    条目.Add(表项 + "=" + Encoding.UTF8.GetString(reader.ReadBytes((int)大小)));
                }
            }
            return 条目;
        }

        // 补丁目录：config.txt icon.png logo.png，script\ 下的文件，可选的整个 system.mpk
        private string 打包(string 补丁, bool 含system, params string[] script文件)
        {
            string 文件目录 = Path.Combine(根目录, 补丁);
            Directory.CreateDirectory(Path.Combine(文件目录, "script"));
            // Line order matches the fields LoadPatch exposes: name, version, game, description,
            // save path, post link.
            File.WriteAllLines(Path.Combine(文件目录, "config.txt"), new[] { 补丁, "v1.0", "游戏", 说明, @"\My Games\Game", "https://example.com/post" });
            File.WriteAllBytes(Path.Combine(文件目录, "icon.png"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(文件目录, "logo.png"), new byte[] { 4, 5 });
            foreach (string 名 in script文件)
            {
                File.WriteAllText(Path.Combine(文件目录, "script", 名), 补丁 + 名);
            }
            if (含system)
            {
                写MPK(Path.Combine(文件目录, "system.mpk"), "新", "sys.bin");
            }
            Assert.Equal(0, new WpkPatcher().CreatePatch(文件目录));
            // CreatePatch writes the package beside the directory, named after it.
            return 文件目录 + ".wpk";
        }

        private void 安装(string wpk)
        {
            WpkPatcher 补丁 = new WpkPatcher();
            Assert.Equal(0, 补丁.LoadPatch(wpk));
            补丁.MPK替换_自wpk(USRDIR, 0);
            补丁.Closewpk();
        }

        private void 造游戏()
        {
            Directory.CreateDirectory(USRDIR);
            // Every original entry holds "旧" plus its name, giving 8 stored and 16 original bytes
            // for these names.
            写MPK(Path.Combine(USRDIR, "script.mpk"), "旧", "a.txt", "b.txt", "c.txt");
            写MPK(Path.Combine(USRDIR, "system.mpk"), "旧", "sys.bin", "font.bin");
        }

        [Fact]
        public void 安装替换匹配的条目并备份原文件()
        {
            造游戏();
            byte[] 原script = File.ReadAllBytes(Path.Combine(USRDIR, "script.mpk"));
            byte[] 原system = File.ReadAllBytes(Path.Combine(USRDIR, "system.mpk"));

            // C.TXT differs from c.txt only in case, and x.txt has no counterpart in the game
            // archive.
            安装(打包("补丁", true, "a.txt", "C.TXT", "x.txt"));

            // Replaced entries keep their id and table name but are stored with flag 0 and both
            // sizes 11 ("补丁" is 6 bytes plus 5). c.txt takes C.TXT's data, and x.txt is not added.
            Assert.Equal(new[] { "0 100 11 11 a.txt=补丁a.txt", "1 101 8 16 b.txt=旧b.txt", "0 102 11 11 c.txt=补丁C.TXT" },
                读MPK(Path.Combine(USRDIR, "script.mpk")));
            // A system.mpk in the patch replaces the game's archive byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(根目录, "补丁", "system.mpk")), File.ReadAllBytes(Path.Combine(USRDIR, "system.mpk")));
            Assert.Equal(原script, File.ReadAllBytes(Path.Combine(USRDIR, "script_bak.mpk")));
            Assert.Equal(原system, File.ReadAllBytes(Path.Combine(USRDIR, "system_bak.mpk")));
            Assert.Empty(Directory.GetFiles(USRDIR, "*.tmp"));
        }

        [Fact]
        public void 更新保留最初的备份()
        {
            造游戏();
            byte[] 原script = File.ReadAllBytes(Path.Combine(USRDIR, "script.mpk"));
            安装(打包("补丁", true, "a.txt"));

            // The second patch has no system.mpk and only b.txt.
            安装(打包("更新", false, "b.txt"));

            // The a.txt replacement from the first install survives the update.
            Assert.Equal(new[] { "0 100 11 11 a.txt=补丁a.txt", "0 101 11 11 b.txt=更新b.txt", "1 102 8 16 c.txt=旧c.txt" },
                读MPK(Path.Combine(USRDIR, "script.mpk")));
            // The backup still equals the unpatched archive, so the second install left it alone.
            Assert.Equal(原script, File.ReadAllBytes(Path.Combine(USRDIR, "script_bak.mpk")));
        }

        [Fact]
        public void 打包的补丁包载入后内容一致()
        {
            WpkPatcher 补丁 = new WpkPatcher();
            Assert.Equal(0, 补丁.LoadPatch(打包("补丁", true, "a.txt", "b.txt")));

            Assert.Equal(new[] { "补丁", "v1.0", "游戏", 说明, @"\My Games\Game", "https://example.com/post" },
                new[] { 补丁.补丁名, 补丁.版本, 补丁.游戏, 补丁.说明, 补丁.存档位置, 补丁.帖子 });
            Assert.Equal(new byte[] { 1, 2, 3 }, 补丁.Geticon());
            Assert.Equal(new byte[] { 4, 5 }, 补丁.Getlogo());
            List<string> mpk = 补丁.GetMpklist().ToList();
            // Listing order is not asserted, hence the sorting.
            Assert.Equal(new[] { "script.mpk", "system.mpk" }, mpk.OrderBy(x => x));
            string[] 文件 = 补丁.GetFilelist("script.mpk");
            Assert.Equal(new[] { "a.txt", "b.txt" }, 文件.OrderBy(x => x));
            for (int j = 0; j < 文件.Length; j++)
            {
                // GetFile takes the archive index and the entry's position in GetFilelist's
                // unsorted array.
                Assert.Equal("补丁" + 文件[j], Encoding.UTF8.GetString(补丁.GetFile(mpk.IndexOf("script.mpk"), j)));
            }
            // The one-argument GetFile returns an archive that was packed whole.
            Assert.Equal(File.ReadAllBytes(Path.Combine(根目录, "补丁", "system.mpk")), 补丁.GetFile(mpk.IndexOf("system.mpk")));
            补丁.Closewpk();
        }

        [Fact]
        public void 缺少config的目录不打包()
        {
            string 文件目录 = Path.Combine(根目录, "空");
            Directory.CreateDirectory(文件目录);
            // Without config.txt, CreatePatch returns 1 and writes no package.
            Assert.Equal(1, new WpkPatcher().CreatePatch(文件目录));
            Assert.False(File.Exists(文件目录 + ".wpk"));
        }

        [Fact]
        public void 不是补丁包的文件载入失败()
        {
            造游戏();
            // An MPK archive is rejected, and LoadPatch returns 1.
            Assert.Equal(1, new WpkPatcher().LoadPatch(Path.Combine(USRDIR, "script.mpk")));
        }
    }
}
