using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace DaltaZo.Services
{
    /// <summary>
    /// Registration: the request code of this machine, the installed licence and its activation from
    /// a licence file issued by the maker for that code.
    /// </summary>
    public static class RegistrationService
    {
        public static string GetRequestCode()
        {
            return Ce_0.OmXl();
        }

        /// <summary>True for a valid licence; the text is its holder, or on failure the reason.</summary>
        public static bool TryGetRegistration(out string text)
        {
            if (!Ce_0.TryLoad(Ce_0.LicenseFilePath, out LicenseFileModel license, out string error))
            {
                text = "Не зарегистрировано: " + error;
                return false;
            }

            text = license.ExpirationDateUtc.HasValue
                ? $"Зарегистрировано: {license.ClientName} (до {license.ExpirationDateUtc.Value.ToLocalTime():dd.MM.yyyy})"
                : $"Зарегистрировано: {license.ClientName}";
            return true;
        }

        /// <summary>The trial is a valid licence limited in time.</summary>
        public static bool IsTrialActive()
        {
            return Ce_0.TryLoad(Ce_0.LicenseFilePath, out LicenseFileModel license, out _) && license.ExpirationDateUtc.HasValue;
        }

        /// <summary>
        /// Shows the request code and offers to load a licence file; a file that passes the check
        /// is installed at <see cref="Ce_0.LicenseFilePath"/>.
        /// </summary>
        public static void ShowActivationDialog(Window owner)
        {
            const string title = "Регистрация";
            string message = "Код запроса этого компьютера:\n\n" + GetRequestCode()
                + "\n\nОтправьте код правообладателю, чтобы получить файл лицензии.\nЗагрузить полученный файл лицензии?";
            MessageBoxResult answer = owner != null
                ? MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Information)
                : MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            var dialog = new OpenFileDialog { Title = title, Filter = "Файл лицензии (*.json;*.lic)|*.json;*.lic|Все файлы (*.*)|*.*" };
            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }

            string text;
            MessageBoxImage icon;
            if (Ce_0.TryLoad(dialog.FileName, out LicenseFileModel license, out string error))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Ce_0.LicenseFilePath)!);
                File.Copy(dialog.FileName, Ce_0.LicenseFilePath, true);
                text = "Лицензия установлена: " + license.ClientName;
                icon = MessageBoxImage.Information;
            }
            else
            {
                text = "Лицензия не принята: " + error;
                icon = MessageBoxImage.Warning;
            }

            if (owner != null)
            {
                MessageBox.Show(owner, text, title, MessageBoxButton.OK, icon);
            }
            else
            {
                MessageBox.Show(text, title, MessageBoxButton.OK, icon);
            }
        }
    }
}
