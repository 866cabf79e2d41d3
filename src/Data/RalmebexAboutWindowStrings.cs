/*
 * Supplies the texts, the style keys and the style resources of the About window, each as a method
 * that returns a string. Captions, labels and tooltips cover the about, developer and registration
 * blocks. The key methods name the styles defined in the XAML that РесурсыОкна returns, so a key
 * and its x:Key must change together. The releases page address is read from UpdateCheckService
 * instead of being repeated here.
 */
using DaltaZo.Services;

namespace DaltaZo.Data;

/// <summary>
/// Тексты, ключи стилей и ресурсы окна «О программе».
/// </summary>
internal static class RalmebexAboutWindowStrings
{
    /// <summary>
    /// A pack URI to the icon compiled into the application assembly; it resolves only while the
    /// assembly name in it matches.
    /// </summary>
    public static string UriAppIco() => "pack://application:,,,/DaltaZo;component/DaltaZo.ico";

    public static string РазделОПрограмме() => "О программе";
    public static string ПодписьВерсии() => "Версия";
    public static string ПодсказкаПроверки() => "Запросить сведения о новой версии у сервера обновлений";
    public static string ПодсказкаСтраницы() => "Открыть страницу выпусков в браузере";
    /// <summary>
    /// Reads the address from UpdateCheckService, so the window shows the same address that service
    /// holds.
    /// </summary>
    public static string АдресСтраницыВыпусков() => UpdateCheckService.ReleasesPageUrl;
    public static string ПроверятьПриЗапуске() => "Проверять обновления при запуске";

    public static string РазделРазработчик() => "Разработчик";
    public static string ИмяАвтора() => "Иванов Пётр Андреевич";
    public static string ПодписьПравообладателя() => "Правообладатель";
    public static string ДатаСоздания() => "03.11.2026";

    /// <summary>
    /// Texts of the registration block: the request code with its copy button and confirmation
    /// message, and the trial and registration captions.
    /// </summary>
    public static string РазделРегистрация() => "Регистрация";
    public static string ПодписьКодаЗапроса() => "Код запроса";
    public static string КопироватьКод() => "Копировать";
    public static string ПодсказкаКопирования() => "Скопировать код запроса в буфер обмена";
    public static string КодСкопирован() => "Код запроса скопирован в буфер обмена.";
    public static string ЗаголовокСообщения() => "О программе";
    public static string ТекстПробногоПериода() => "Пробный период";
    public static string ТекстКнопкиРегистрации() => "Регистрация…";

    /// <summary>
    /// Each key equals the x:Key of one style in РесурсыОкна: a Border style for blocks, two Button
    /// styles and a TextBlock style for captions. These names are the only link between the code
    /// and those styles.
    /// </summary>
    public static string КлючСтильБлока() => "СтильБлока";
    public static string КлючСтильКнопки() => "СтильКнопки";
    public static string КлючСтильЗакрыть() => "СтильЗакрыть";
    public static string КлючСтильПодпись() => "СтильПодпись";

    /// <summary>The window's styles, under the keys above.</summary>
    public static string РесурсыОкна() => """
        <ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
            <Style x:Key="СтильБлока" TargetType="Border">
                <Setter Property="Background" Value="#FFF7F7F7" />
                <Setter Property="BorderBrush" Value="#FFE3E3E3" />
                <Setter Property="BorderThickness" Value="1" />
                <Setter Property="CornerRadius" Value="4" />
                <Setter Property="Padding" Value="10,6" />
                <Setter Property="Margin" Value="0,3,0,0" />
            </Style>
            <Style x:Key="СтильКнопки" TargetType="Button">
                <Setter Property="Padding" Value="10,3" />
                <Setter Property="Margin" Value="0,0,6,0" />
                <Setter Property="Cursor" Value="Hand" />
            </Style>
            <Style x:Key="СтильЗакрыть" TargetType="Button">
                <Setter Property="MinWidth" Value="90" />
                <Setter Property="Padding" Value="12,4" />
            </Style>
            <Style x:Key="СтильПодпись" TargetType="TextBlock">
                <Setter Property="FontWeight" Value="SemiBold" />
                <Setter Property="FontSize" Value="13.5" />
                <Setter Property="Foreground" Value="#FF141414" />
                <Setter Property="Margin" Value="0,0,0,4" />
            </Style>
        </ResourceDictionary>
        """;
}
