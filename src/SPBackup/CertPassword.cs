/*
 * Keeps a certificate file's password outside the file itself. Save encrypts the password with
 * machine-scoped DPAPI and a fixed entropy, then writes it as Base64 to a sibling file named after
 * the pfx with .key appended. Get reverses that, or returns a fixed built-in password when no key
 * file exists. ProtectExisting moves a pfx that opens with the built-in password to a freshly
 * generated random password: it re-exports the certificate, verifies the export, stages both files
 * under a .new name and then copies them over the originals. Whether the key file exists decides
 * which password Get returns.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using MultiCommon;

namespace SPBackup
{
    /// <summary>
    /// 証明書（pfx）のパスワードを DPAPI で守る .key を管理するヘルパです。
    /// 鍵ファイル（"app.pfx.key"）の中にパスワードそのものを DPAPI（マシンスコープ）で
    /// 暗号化して Base64 で保存します。
    /// </summary>
    public static class CertPassword
    {
        private const string KEY_EXT = ".key";

        /// <summary>
        /// Password returned by Get when no key file exists; ProtectExisting also uses it to open a
        /// pfx that has not been moved to a random password yet.
        /// </summary>
        private const string PASSWORD = "LEGACY_PFX_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. A blob saved with one entropy value
        /// cannot be unprotected with a different one.
        /// </summary>
        private static readonly byte[] ENTROPY = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

        /// <summary>保護後ファイルのパス（"app.pfx" → "app.pfx.key"）を返します。</summary>
        public static string KeyFile(string pfxPath)
        {
            // Appends rather than replaces the extension, e.g. app.pfx gives app.pfx.key and
            // app.pfx.new gives app.pfx.new.key.
            return pfxPath + KEY_EXT;
        }

        /// <summary>指定 pfx がパスワード保護済み（.key あり）かどうか。</summary>
        public static bool IsProtected(string pfxPath)
        {
            return File.Exists(KeyFile(pfxPath));
        }

        /// <summary>
        /// ランダムなパスワードを返します
        /// 人間が読まなくていいので 32 バイトを Base64（44 文字）にして返します
        /// </summary>
        public static string NewPassword()
        {
            // 32 random bytes encode to 44 Base64 characters: ten full 3-byte groups give 40
            // characters, and the 2-byte tail is padded to 4 more.
            byte[] buf = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buf);
            }
            return Convert.ToBase64String(buf);
        }

        /// <summary>
        /// パスワードを DPAPI で暗号化し、pfx に対応する .key ファイルに保存する
        /// </summary>
        public static void Save(string pfxPath, string password)
        {
            byte[] secretBytes   = Encoding.UTF8.GetBytes(password);
            // With LocalMachine scope, any account on this PC can unprotect the blob, but it
            // cannot be unprotected on another machine.
            byte[] protectedBlob = ProtectedData.Protect(secretBytes, ENTROPY, DataProtectionScope.LocalMachine);

            // Base64 keeps the binary blob as plain ASCII text, which Get reads back with the same
            // encoding.
            File.WriteAllText(KeyFile(pfxPath), Convert.ToBase64String(protectedBlob), Encoding.ASCII);
        }

        /// <summary>.key を DPAPI で復号して平文のパスワードを返す。未保護なら従来の固定パスワードを返す。</summary>
        public static string Get(string pfxPath)
        {
            string kf = KeyFile(pfxPath);

            //PFXファイルの入れ替えが出来ていない場合に保護済みのファイルの読み込みも対策
            if (!File.Exists(kf) && File.Exists(KeyFile(pfxPath + ".new")))
            {
                // Reached only when the normal key file is missing but a staged one from
                // ProtectExisting remains, e.g. app.pfx.new.key exists while app.pfx.key does not.
                kf = KeyFile(pfxPath + ".new");
            }

            // With neither key file present, the pfx is treated as not yet protected.
            if (!File.Exists(kf)) return PASSWORD;

            try
            {
                // Trim removes a trailing line break or spaces added to the file before Base64
                // decoding. Bad Base64, or a blob from another machine or entropy, fails here and
                // is rethrown below with the key file path.
                byte[] protectedBlob = Convert.FromBase64String(File.ReadAllText(kf, Encoding.ASCII).Trim());
                byte[] secretBytes   = ProtectedData.Unprotect(protectedBlob, ENTROPY, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(secretBytes);
            }
            catch (Exception ex)
            {
                // pfx 情報漏洩防止のため、パスワードの中身までは表示しませんが、
                // 何の鍵が壊れているかだけは特定できるよう鍵ファイルのパスを残します。
                throw new CryptographicException(CultureControl.GetResString("CLS_CERT_ERR_KEY") + " : " + kf, ex);
            }
        }

        /// <summary>
        /// 従来の固定パスワードの pfx を、新しいランダムなパスワードで再エクスポートして置き換え、
        /// そのパスワードを .key に保存します。既に保護済みなら何もせず false を返します
        /// </summary>
        public static bool ProtectExisting(string pfxPath)
        {
            // Returning false here prevents a pfx that is already protected from being reopened
            // with the fixed password.
            if (IsProtected(pfxPath)) return false;

            // 旧版で生成された PFX を、今のパスワード付きファイルに読み替える
            string newPassword = NewPassword();

            byte[] reexported;
            // Exportable is required for Export to include the private key. EphemeralKeySet keeps
            // the key in memory and does not persist it to a key store.
            using (X509Certificate2 cert = new X509Certificate2(pfxPath, PASSWORD, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet))
            {
                if (!cert.HasPrivateKey)
                {
                    throw new CryptographicException("no private key: " + pfxPath);
                }
                reexported = cert.Export(X509ContentType.Pfx, newPassword);
            }

            // 出力した pfx をもう一度 newPassword で開いて秘密鍵が残っていることを確かめてから上書き保存する
            using (X509Certificate2 cert = new X509Certificate2(reexported, newPassword, X509KeyStorageFlags.EphemeralKeySet))
            {
                // Reloading the exported bytes with the new password confirms that both the
                // password and the private key survived, before any file on disk is touched.
                if (!cert.HasPrivateKey)
                {
                    throw new CryptographicException("export failed");
                }
            }

            // PFX本体も新しいPFXで上書きするため、拡張子を.newで暫定作成する
            string tmpPath = pfxPath + ".new";

            // The new pfx and its key file are written under the .new name first, so Get can still
            // find a matching pair through its .new fallback if the copies below do not finish.
            File.WriteAllBytes(tmpPath, reexported);
            Save(tmpPath, newPassword);

            // PFX用のパスワードが保護された暗号化キーファイルの保存
            File.Copy(tmpPath , pfxPath , true); 
            // The pfx is copied before its key file. Between the two copies, app.pfx already holds
            // the new content while app.pfx.key may still be missing, and Get then reads
            // app.pfx.new.key, whose password matches.
            File.Copy(KeyFile(tmpPath), KeyFile(pfxPath) , true);

            //暫定作成したPFX用のパスワード保護のための暗号化キーファイルは削除
            File.Delete(KeyFile(tmpPath));
            // The staged files are removed only after both copies have succeeded.
            File.Delete(tmpPath);
            return true;
        }

    }

}
