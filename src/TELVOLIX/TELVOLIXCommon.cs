using System;
using System.IO;
using System.Reflection;

namespace TELVOLIX
{
    /// <summary>
    /// TELVOLIX 製品共通の処理
    /// </summary>
    public static class TELVOLIXCommon
    {
        /// <summary>
        /// 相対パスは実行ファイルのフォルダを基準に絶対パスへ変換する（絶対パスはそのまま）
        /// </summary>
        public static string ResolveToAbsolutePath(string path)
        {
            // Null or empty comes back unchanged, so the caller gets the error for an unset path.
            if (String.IsNullOrEmpty(path) || Path.IsPathRooted(path))
            {
                return path;
            }
            string exeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // With the exe in C:\App, "cert\app.pfx" gives C:\App\cert\app.pfx, and GetFullPath
            // also resolves "..".
            return Path.GetFullPath(Path.Combine(exeDir, path));
        }
    }
}
