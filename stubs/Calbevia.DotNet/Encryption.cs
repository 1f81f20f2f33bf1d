// Replacement for the maker's Calbevia.DotNet.Encryption (not available): password-based encryption, and the
// self-signed SSL certificate bound to the https ports with Mono's makecert and httpcfg.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Calbevia.DotNet.Encryption
{
    /// <summary>
    /// AES-256 encryption with a key derived from a password (PBKDF2), random salt and IV, as base64 text
    /// </summary>
    public static class SymmetricEncryption
    {
        private const int SaltSize = 16;
        private const int Iterations = 10000;

        public static string SimpleEncryptWithPassword(string strSecret, string strPassword)
        {
            var abSalt = new byte[SaltSize];
            using (var oRandom = RandomNumberGenerator.Create())
            {
                oRandom.GetBytes(abSalt);
            }
            using (var oKey = new Rfc2898DeriveBytes(strPassword, abSalt, Iterations))
            using (var oAes = Aes.Create())
            {
                oAes.Key = oKey.GetBytes(32);
                oAes.GenerateIV();
                using (var oEncryptor = oAes.CreateEncryptor())
                {
                    var abPlain = Encoding.UTF8.GetBytes(strSecret);
                    var abCipher = oEncryptor.TransformFinalBlock(abPlain, 0, abPlain.Length);
                    return Convert.ToBase64String(abSalt.Concat(oAes.IV).Concat(abCipher).ToArray());
                }
            }
        }
    }

    /// <summary>
    /// Makes the host's self-signed certificate and binds it to the port of each https address
    /// </summary>
    public static class SSLHost
    {
        public static void InitializeSSL(string strCertificatePath, string strPassword, Func<bool, IEnumerable<string>> fnAddresses)
        {
            var aPorts = fnAddresses(false).Select(a => new Uri(a)).Where(u => u.Scheme == Uri.UriSchemeHttps).Select(u => u.Port).Distinct().ToList();
            if (aPorts.Count == 0)
            {
                return;
            }
            if (!File.Exists(strCertificatePath))
            {
                Run("makecert", $"-r -n \"CN=localhost\" -eku 1.3.6.1.5.5.7.3.1 -p12 \"{strCertificatePath}\" \"{strPassword}\" \"{Path.ChangeExtension(strCertificatePath, ".cer")}\"");
            }
            foreach (var nPort in aPorts)
            {
                Run("httpcfg", $"-add -port {nPort} -p12 \"{strCertificatePath}\" -pwd \"{strPassword}\"");
            }
        }

        private static void Run(string strTool, string strArguments)
        {
            var oStart = new ProcessStartInfo(strTool, strArguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var oProcess = Process.Start(oStart))
            {
                oProcess.StandardOutput.ReadToEnd();
                oProcess.StandardError.ReadToEnd();
                oProcess.WaitForExit();
            }
        }
    }
}
