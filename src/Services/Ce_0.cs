using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DaltaZo.Services
{
    /// <summary>
    /// Licence file check: the file (a <see cref="LicenseFileModel"/> as JSON) must be bound to this
    /// machine's hardware id, still be in force, and carry the maker's signature, verified against
    /// the maker's public key.
    /// </summary>
    public static class Ce_0
    {
        /// <summary>
        /// The maker's RSA public key (PEM). It is not part of these sources and none is made here,
        /// so no signature verifies and every check refuses.
        /// </summary>
        private const string MakerPublicKeyPem = "";

        public static string LicenseFilePath { get; internal set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DaltaZo", "license.json");

        /// <summary>Hardware id of this machine, also the request code sent to the maker.</summary>
        public static string OmXl()
        {
            string source = string.Join("|", Environment.MachineName, Environment.ProcessorCount, Environment.OSVersion.Platform, ReadMachineGuid());
            string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)), 0, 10);
            return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
        }

        /// <summary>True when the licence file at <see cref="LicenseFilePath"/> passes every check.</summary>
        public static bool FaHuXu(out string error)
        {
            return TryLoad(LicenseFilePath, out _, out error);
        }

        internal static bool TryLoad(string path, out LicenseFileModel license, out string error)
        {
            license = null;
            if (!File.Exists(path))
            {
                error = "Файл лицензии не найден.";
                return false;
            }

            LicenseFileModel model;
            try
            {
                model = JsonSerializer.Deserialize<LicenseFileModel>(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                error = "Файл лицензии не читается: " + ex.Message;
                return false;
            }

            if (model == null || string.IsNullOrWhiteSpace(model.Signature))
            {
                error = "Файл лицензии не содержит подписи.";
                return false;
            }

            if (!string.Equals(model.HardwareId, OmXl(), StringComparison.OrdinalIgnoreCase))
            {
                error = "Лицензия выдана для другого компьютера.";
                return false;
            }

            if (model.ExpirationDateUtc.HasValue && model.ExpirationDateUtc.Value < DateTime.UtcNow)
            {
                error = $"Срок действия лицензии истёк {model.ExpirationDateUtc.Value.ToLocalTime():dd.MM.yyyy}.";
                return false;
            }

            if (!VerifySignature(model))
            {
                error = "Подпись лицензии не подтверждена.";
                return false;
            }

            license = model;
            error = string.Empty;
            return true;
        }

        private static bool VerifySignature(LicenseFileModel model)
        {
            if (string.IsNullOrWhiteSpace(MakerPublicKeyPem))
            {
                return false;
            }

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(model.Signature);
            }
            catch (FormatException)
            {
                return false;
            }

            string signedText = string.Join("|", model.HardwareId, model.ClientName, model.IssueDateUtc.ToString("O"), model.ExpirationDateUtc?.ToString("O") ?? string.Empty);
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(MakerPublicKeyPem);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(signedText), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        private static string ReadMachineGuid()
        {
            if (!OperatingSystem.IsWindows())
            {
                return string.Empty;
            }

            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
