/*
 * Keeps shared pricing options (whether prices include VAT, and the rate) in one instance loaded
 * from a JSON file under local application data. The static accessors read and write that
 * instance, Save writes it back, and the helpers extract included VAT and format amounts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace DaltaZo.Models
{
    public class PricingSettingsData
    {
        public bool IsVatIncluded { get; set; } = false;
        public double VatRatePercent { get; set; } = 22.0;
    }

    public static class PricingSettings
    {
        private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("it-IT");
        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaltaZo", "pricing.json");

        public static PricingSettingsData Current { get; private set; } = Load();

        public static bool IsVatIncluded { get => Current.IsVatIncluded; set => Current.IsVatIncluded = value; }
        /// <summary>
        /// The 0–100 clamp applies only here; writing Current.VatRatePercent directly skips it.
        /// </summary>
        public static double VatRatePercent { get => Current.VatRatePercent; set => Current.VatRatePercent = Math.Clamp(value, 0, 100); }
        /// <summary>
        /// A missing file, a read error, invalid JSON or a null result all yield the defaults.
        /// </summary>
        public static PricingSettingsData Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    var data = JsonSerializer.Deserialize<PricingSettingsData>(json);
                    if (data != null) return data;
                }
            }
            catch { }
            return new PricingSettingsData();
        }

        /// <summary>
        /// Any I/O or serialization error is swallowed, so a failed save is silent.
        /// </summary>
        public static void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var json = JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
        /// <summary>
        /// Takes the VAT share out of a gross amount, for example 122 at 22% gives 122*22/122 =
        /// 22.00. Returns 0 when VAT is not included or when the rate or amount is not positive.
        /// </summary>
        public static double CalculateIncludedVat(double amountWithVat)
        {
            if (!IsVatIncluded || VatRatePercent <= 0 || amountWithVat <= 0) return 0;
            return Math.Round(amountWithVat * VatRatePercent / (100.0 + VatRatePercent), 2);
        }

        /// <summary>
        /// The Italian culture uses a comma as the decimal separator, so 1234.5 becomes "1234,50".
        /// </summary>
        public static string FormatMoney(double amount) => amount.ToString("0.00", Culture);
    }
}
