/*
 * Packs the directory given as the first argument into a .wpk, returning CreatePatch's code.
 */
namespace 汉化补丁安装程序
{
    /// <summary>
    /// 把补丁目录（拖放到程序上）打包为同名的 .wpk
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            return new WpkPatcher().CreatePatch(args[0]);
        }
    }
}
