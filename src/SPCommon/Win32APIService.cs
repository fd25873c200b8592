using System;
using System.IO;

namespace SPCommon
{
    ///<summary>
    /// MAX_PATH を超えるパス用のファイル操作（API版）
    /// Mono には kernel32 がないため、System.IO に長いパスの接頭辞（\\?\）を付けて渡す
    ///</summary>
    public static class Win32APIService
    {
        /// <summary>
        /// "C:\a" becomes "\\?\C:\a" and "\\srv\s\a" becomes "\\?\UNC\srv\s\a". Relative paths and
        /// "C:a" stay as they are. The "\\?\" test must come before the UNC test, since it also
        /// starts with "\\".
        /// </summary>
        private static string LongPath(string path)
        {
            if (path.StartsWith(@"\\?\"))
            {
                return path;
            }
            if (path.StartsWith(@"\\"))
            {
                return @"\\?\UNC\" + path.Substring(2);     // UNC
            }
            if (path.Length >= 3 && path[1] == ':' && path[2] == '\\')
            {
                return @"\\?\" + path;                      // ドライブ
            }
            return path;
        }

        public static bool DirectoryExistsAPI(string path)
        {
            return Directory.Exists(LongPath(path));
        }

        public static void CreateDirectoryAPI(string path)
        {
            Directory.CreateDirectory(LongPath(path));
        }

        public static bool FileExistsAPI(string path)
        {
            return File.Exists(LongPath(path));
        }

        public static void GetFileTimeAPI(string path, ref DateTime created, ref DateTime accessed, ref DateTime modified)
        {
            string p = LongPath(path);
            created = File.GetCreationTime(p);
            accessed = File.GetLastAccessTime(p);
            modified = File.GetLastWriteTime(p);
        }

        /// <summary>
        /// ファイル・フォルダの作成・アクセス・更新日時を設定する
        /// </summary>
        public static void SetFileTimeAPI(string path, DateTime created, DateTime accessed, DateTime modified)
        {
            string p = LongPath(path);
            // A path that is not a directory goes to the File methods, which throw when nothing
            // exists there.
            if (Directory.Exists(p))
            {
                Directory.SetCreationTime(p, created);
                Directory.SetLastAccessTime(p, accessed);
                Directory.SetLastWriteTime(p, modified);
            }
            else
            {
                File.SetCreationTime(p, created);
                File.SetLastAccessTime(p, accessed);
                File.SetLastWriteTime(p, modified);
            }
        }

        public static long GetFileSizeAPI(string path)
        {
            return new FileInfo(LongPath(path)).Length;
        }

        /// <summary>
        /// 新しい空のファイルを読み書きで開き、ハンドルを返す（ハンドルは呼び出し側の SafeFileHandle が持つ）
        /// </summary>
        public static void CreateFileNewAPI(string path, ref IntPtr handle)
        {
            // FileMode.Create truncates an existing file to empty.
            FileStream fs = new FileStream(LongPath(path), FileMode.Create, FileAccess.ReadWrite);
            // From here the caller owns the handle and must close it.
            handle = fs.SafeFileHandle.DangerousGetHandle();
            // ハンドルを閉じずに FileStream から手放す
            fs.SafeFileHandle.SetHandleAsInvalid();
            GC.SuppressFinalize(fs);
        }

        public static void DeleteFileAPI(string path)
        {
            File.Delete(LongPath(path));
        }

        /// <summary>
        /// ファイルを移動する（移動先のファイルは置き換える）
        /// </summary>
        public static void MoveFileAPI(string src, string dest)
        {
            // File.Delete does nothing when dest is missing. If the move then fails, an existing
            // dest is already gone.
            File.Delete(LongPath(dest));
            File.Move(LongPath(src), LongPath(dest));
        }
    }
}
