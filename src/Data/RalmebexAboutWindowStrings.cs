using DaltaZo.Services;

namespace DaltaZo.Data;

/// <summary>
/// Тексты, ключи стилей и словарь ресурсов окна «О программе».
/// </summary>
internal static class RalmebexAboutWindowStrings
{
    public static string UriAppIco() => "pack://application:,,,/DaltaZo;component/app.ico";
    public static string РазделОПрограмме() => "О программе";
    public static string ПодписьВерсии() => "Версия";
    public static string ПодсказкаПроверки() => "Проверить наличие новой версии на сервере обновлений";
    public static string ПодсказкаСтраницы() => "Открыть страницу выпусков в браузере";
    public static string АдресСтраницыВыпусков() => UpdateCheckService.ReleasesPageUrl;
    public static string ПроверятьПриЗапуске() => "Проверять обновления при запуске";
    public static string РазделРазработчик() => "Разработчик";
    public static string ИмяАвтора() => "Иванов Пётр Андреевич";
    public static string ПодписьПравообладателя() => "Правообладатель";
    public static string ДатаСоздания() => "2026";
    public static string РазделРегистрация() => "Регистрация";
    public static string ПодписьКодаЗапроса() => "Код запроса";
    public static string КопироватьКод() => "Копировать";
    public static string ПодсказкаКопирования() => "Скопировать код запроса в буфер обмена";
    public static string КодСкопирован() => "Код запроса скопирован в буфер обмена.";
    public static string ЗаголовокСообщения() => "О программе";
    public static string ТекстПробногоПериода() => "Пробный период";
    public static string ТекстКнопкиРегистрации() => "Регистрация…";

    public static string КлючСтильБлока() => "AboutBlockStyle";
    public static string КлючСтильКнопки() => "AboutButtonStyle";
    public static string КлючСтильЗакрыть() => "AboutCloseButtonStyle";
    public static string КлючСтильПодпись() => "AboutCaptionStyle";

    public static string РесурсыОкна() => """
        <ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
            <Style x:Key="AboutBlockStyle" TargetType="Border">
                <Setter Property="Background" Value="#F7F7F7" />
                <Setter Property="BorderBrush" Value="#E0E0E0" />
                <Setter Property="BorderThickness" Value="1" />
                <Setter Property="CornerRadius" Value="4" />
                <Setter Property="Padding" Value="10,6" />
                <Setter Property="Margin" Value="0,0,0,4" />
            </Style>
            <Style x:Key="AboutButtonStyle" TargetType="Button">
                <Setter Property="Padding" Value="10,3" />
                <Setter Property="Margin" Value="0,0,6,0" />
                <Setter Property="Cursor" Value="Hand" />
            </Style>
            <Style x:Key="AboutCloseButtonStyle" TargetType="Button">
                <Setter Property="MinWidth" Value="90" />
                <Setter Property="Padding" Value="12,4" />
            </Style>
            <Style x:Key="AboutCaptionStyle" TargetType="TextBlock">
                <Setter Property="FontWeight" Value="SemiBold" />
                <Setter Property="FontSize" Value="13.5" />
                <Setter Property="Foreground" Value="#141414" />
                <Setter Property="Margin" Value="0,0,0,6" />
            </Style>
        </ResourceDictionary>
        """;
}
