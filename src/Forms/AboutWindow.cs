/*
 * Builds an About window entirely in code. The window holds a white card and a footer. The card
 * has a header with the app icon and the version, a program section with update controls and a
 * startup-check checkbox, a developer section, and a registration section with the request code
 * and a coloured status line. The footer has a register button and a close button. Styles come
 * from a XAML resource dictionary parsed from a string, and styled elements look them up by key in
 * Resources, so that dictionary is assigned before any element is built. Update work goes through
 * UpdateCheckService and registration work through RegistrationService. The status TextBlock field
 * links the constructor to ОбновитьСтатус, which repaints the status once at startup and again
 * after the activation dialog.
 */
using Microsoft.Win32;
using DaltaZo.Data;
using DaltaZo.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DaltaZo.Forms;

// Окно «О программе».
internal class AboutWindow : Window
{
    const string место_имя_автора = "Иванов Пётр Андреевич";
    const string место_номер_и_дата_заявки = "Заявка № 20266XXXXX от 03.11.2026 г.";

    /// <summary>
    /// Kept as a field so ОбновитьСтатус can rewrite its text and colour after construction. It is
    /// assigned in the constructor just before the first ОбновитьСтатус call, which writes to it.
    /// </summary>
    readonly TextBlock место_текст_статуса;

    public AboutWindow(Window? владелец = null)
    {
        Owner = владелец;
        Title = "О программе";
        Width = 580;
        Height = 575;
        // With no owner, the window centres on the screen; otherwise it centres over the owner
        // window.
        WindowStartupLocation = владелец is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xEF, 0xEF));
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        // TextOptions are inherited attached properties, so setting them on the window gives every
        // child TextBlock pixel-snapped grayscale text.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale);
        // Must come before any element is built, because СоздатьСтроку, СоздатьЗапись and the
        // buttons read their styles from this dictionary by key. If the XAML fails to parse,
        // XamlReader throws out of the constructor.
        Resources = СоздатьРесурсаОкна();

        Grid окно = new()
        {
            Margin = new Thickness(14, 12, 14, 14),
        };
        // The star row takes all height the footer does not use, so the card stretches while the
        // Auto footer row keeps its natural height.
        окно.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); //основное содержимое
        окно.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                      //кнопки окна

        Border карточка = new()
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x8C, 0x8C, 0x8C)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 12, 16, 12),
            SnapsToDevicePixels = true,
        };

        StackPanel содержимое = new();

        // Read once and reused in both the header subtitle and the version record, so the two
        // always match.
        string версия_программы = UpdateCheckService.GetCurrentVersionString();

        Border шапка = new()
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xEB, 0xEB, 0xEB)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 0, 4, 10),
            Margin = new Thickness(0, 0, 0, 10),
        };

        DockPanel шапка_панель = new();

        try
        {
            // BitmapCacheOption.OnLoad decodes every frame now rather than on first render. Any
            // exception here (bad URI, missing resource, decode error) falls into the empty catch,
            // which leaves both the header and the window without this icon.
            IconBitmapDecoder декодер_значка = new(new Uri(RalmebexAboutWindowStrings.UriAppIco(), UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

            //Кадр самого крупного размера.
            BitmapFrame? кадр_самый_четкий = null;
            // Keeps the widest frame. For example, an icon with 16, 32 and 256-pixel frames yields
            // the 256 frame, which is then scaled down to 44 px with HighQuality scaling. On equal
            // widths the earlier frame stays, because the comparison is strict.
            foreach (BitmapFrame кадр in декодер_значка.Frames)
            {
                if (кадр_самый_четкий is null || кадр.PixelWidth > кадр_самый_четкий.PixelWidth) кадр_самый_четкий = кадр;
            }
            if (кадр_самый_четкий is not null)
            {
                Icon = кадр_самый_четкий; //иконка окна из того же источника

                Image значок = new()
                {
                    Source = кадр_самый_четкий,
                    Width = 44,
                    Height = 44,
                    Margin = new Thickness(0, 0, 14, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true,
                };
                RenderOptions.SetBitmapScalingMode(значок, BitmapScalingMode.HighQuality);
                // Docked left so the title stack, added later as the DockPanel's last child, fills
                // the remaining width to its right.
                DockPanel.SetDock(значок, Dock.Left);
                шапка_панель.Children.Add(значок);
            }
        }
        catch
        {
            //Значок — украшательство, ошибка чтения ресурса не мешает показу окна.
        }

        StackPanel слова_заголовка = new() { VerticalAlignment = VerticalAlignment.Center };
        слова_заголовка.Children.Add(new TextBlock
        {
            Text = "DaltaZo",
            FontSize = 15,
            Foreground = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)),
        });
        слова_заголовка.Children.Add(new TextBlock
        {
            Text = $"Конструктор структур данных (БД) класса «ПСБ» ФИО-ч" + версия_программы + "",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x5C, 0x5C)),
            Margin = new Thickness(0, 2, 0, 0),
        });

        шапка_панель.Children.Add(слова_заголовка);
        шапка.Child = шапка_панель;
        содержимое.Children.Add(шапка);

        StackPanel раздел_программы = СоздатьСтроку(RalmebexAboutWindowStrings.РазделОПрограмме());
        раздел_программы.Children.Add(СоздатьЗапись("Название программы", "DaltaZo"));
        раздел_программы.Children.Add(СоздатьЗапись(RalmebexAboutWindowStrings.ПодписьВерсии(), версия_программы + ""));

        // Uses the same block style key as СоздатьЗапись, so the update row looks like the plain
        // information records above it.
        Border граница_обновлений = new() { Style = (Style)Resources[RalmebexAboutWindowStrings.КлючСтильБлока()] };
        DockPanel панель_обновлений = new();
        панель_обновлений.Children.Add(new TextBlock { Text = "Последняя версия - релиз" });

        // As the last child of the DockPanel, this row fills the space after the label, and right
        // alignment pushes both buttons to the far edge.
        StackPanel ряд_кнопки_обновлений = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

        Button кнопка_обновления = new()
        {
            Content = "Проверить обновления",
            Style = (Style)Resources[RalmebexAboutWindowStrings.КлючСтильКнопки()],
            FontSize = 12.5,
            ToolTip = RalmebexAboutWindowStrings.ПодсказкаПроверки(),
        };
        // An async void handler. The button is disabled during the await so a second click cannot
        // start a parallel check. The finally block restores the label and re-enables the button
        // even if the check throws, and the exception then still leaves the handler.
        кнопка_обновления.Click += async (_, _) =>
        {
            //На время проверки кнопка неактивна и показывает состояние.
            кнопка_обновления.IsEnabled = false;
            кнопка_обновления.Content = "Проверяется…";
            try
            {
                await UpdateCheckService.CheckAndPromptManuallyAsync(this);
            }
            finally
            {
                кнопка_обновления.Content = "Проверить обновления";
                кнопка_обновления.IsEnabled = true;
            }
        };
        ряд_кнопки_обновлений.Children.Add(кнопка_обновления);
        ряд_кнопки_обновлений.Children.Add(new TextBlock
        {
            Text = "  ·  ",
            Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)),
            Margin = new Thickness(8, 0, 8, 0),
        });

        Button кнопка_страницы = new()
        {
            Content = "Проверить обновления вручную",
            Style = (Style)Resources[RalmebexAboutWindowStrings.КлючСтильКнопки()],
            FontSize = 12.5,
            ToolTip = RalmebexAboutWindowStrings.ПодсказкаСтраницы(),
        };
        // This button checks nothing itself; it only passes the page address from the strings
        // class to OpenUrlInBrowser.
        кнопка_страницы.Click += (_, _) => UpdateCheckService.OpenUrlInBrowser(RalmebexAboutWindowStrings.АдресСтраницыВыпусков());
        ряд_кнопки_обновлений.Children.Add(кнопка_страницы);

        панель_обновлений.Children.Add(ряд_кнопки_обновлений);
        граница_обновлений.Child = панель_обновлений;
        раздел_программы.Children.Add(граница_обновлений);

        // IsChecked is set in the initializer before the Checked and Unchecked handlers are
        // attached, so showing the current setting does not write it back.
        CheckBox флажок_проверки = new()
        {
            Content = RalmebexAboutWindowStrings.ПроверятьПриЗапуске(),
            IsChecked = UpdateCheckService.CheckUpdatesOnStartup,
            Foreground = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)),
            FontSize = 12.5,
            Cursor = Cursors.Hand,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 7, 0, 2),
        };
        флажок_проверки.Checked += (_, _) => UpdateCheckService.CheckUpdatesOnStartup = true;
        флажок_проверки.Unchecked += (_, _) => UpdateCheckService.CheckUpdatesOnStartup = false;
        раздел_программы.Children.Add(флажок_проверки);
        содержимое.Children.Add(раздел_программы);

        StackPanel раздел_разработчика = СоздатьСтроку(RalmebexAboutWindowStrings.РазделРазработчик());
        раздел_разработчика.Children.Add(СоздатьЗапись("Разработчик", RalmebexAboutWindowStrings.ИмяАвтора()));
        // The rights-holder record shows the same ИмяАвтора value as the developer record.
        раздел_разработчика.Children.Add(СоздатьЗапись(RalmebexAboutWindowStrings.ПодписьПравообладателя(), RalmebexAboutWindowStrings.ИмяАвтора()));
        раздел_разработчика.Children.Add(СоздатьЗапись("Дата создания", RalmebexAboutWindowStrings.ДатаСоздания()));
        содержимое.Children.Add(раздел_разработчика);

        StackPanel раздел_регистрации = СоздатьСтроку(RalmebexAboutWindowStrings.РазделРегистрация());
        // Captured once per window. The displayed text and the clipboard copy both use this same
        // value, so any change to the code appears only in a newly built window.
        string код_запроса = RegistrationService.GetRequestCode();

        Border граница_кода = new() { Style = (Style)Resources[RalmebexAboutWindowStrings.КлючСтильБлока()] };
        DockPanel панель_кода = new();
        панель_кода.Children.Add(new TextBlock { Text = RalmebexAboutWindowStrings.ПодписьКодаЗапроса() });

        StackPanel ряд_кода = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        ряд_кода.Children.Add(new TextBlock
        {
            Text = код_запроса,
            Foreground = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)),
            Margin = new Thickness(0, 0, 10, 0),
        });

        Button кнопка_копировать = new()
        {
            Content = RalmebexAboutWindowStrings.КопироватьКод(),
            Style = (Style)Resources[RalmebexAboutWindowStrings.КлючСтильКнопки()],
            FontSize = 12.5,
            ToolTip = RalmebexAboutWindowStrings.ПодсказкаКопирования(),
        };
        кнопка_копировать.Click += (_, _) =>
        {
            Clipboard.SetText(код_запроса);
            // The confirmation appears only after Clipboard.SetText returns without throwing.
            MessageBox.Show(RalmebexAboutWindowStrings.КодСкопирован(), RalmebexAboutWindowStrings.ЗаголовокСообщения(), MessageBoxButton.OK, MessageBoxImage.Information);
        };
        ряд_кода.Children.Add(кнопка_копировать);

        панель_кода.Children.Add(ряд_кода);
        граница_кода.Child = панель_кода;
        раздел_регистрации.Children.Add(граница_кода);

        Border граница_статуса = new() { Style = (Style)Resources[RalmebexAboutWindowStrings.КлючСтильБлока()] };
        DockPanel панель_статуса = new();
        панель_статуса.Children.Add(new TextBlock { Text = "Статус регистрации" });
        // Created before ОбновитьСтатус, which writes into it. It is added after the label, so as
        // the DockPanel's last child it takes the remaining width and sits at the right edge.
        место_текст_статуса = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        ОбновитьСтатус();
        панель_статуса.Children.Add(место_текст_статуса);
        граница_статуса.Child = панель_статуса;
        раздел_регистрации.Children.Add(граница_статуса);

        раздел_регистрации.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x5C, 0x5C)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Text = $"{System.DateTime.Now.Year} {RalmebexAboutWindowStrings.ИмяАвтора()}, РФ, Москва. Все действия и функции обработки выполняются строго в рамках прав пользователя Windows. Встроенные границы (ограничения ввода, защиты файла, безопасной записи и раздачи, обновления), вне зоны ответственности этой программы.",
        });
        содержимое.Children.Add(раздел_регистрации);

        карточка.Child = содержимое;
        Grid.SetRow(карточка, 0);
        окно.Children.Add(карточка);

        DockPanel подвал_кнопок = new()
        {
            Margin = new Thickness(0, 12, 0, 0),
        };

        StackPanel ряд_слева = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Docked left, so the right-aligned close row, added last, fills the rest of the footer.
        DockPanel.SetDock(ряд_слева, Dock.Left);
        Button кнопка_регистрации = new()
        {
            Content = RalmebexAboutWindowStrings.ТекстКнопкиРегистрации(),
            Style = (Style)Resources[RalmebexAboutWindowStrings.КлючСтильКнопки()],
        };
        кнопка_регистрации.Click += (_, _) =>
        {
            RegistrationService.ShowActivationDialog(this);
            // Runs once ShowActivationDialog returns, so a completed activation is shown without
            // reopening the window.
            ОбновитьСтатус();
        };
        ряд_слева.Children.Add(кнопка_регистрации);
        подвал_кнопок.Children.Add(ряд_слева);

        StackPanel ряд_справа = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button кнопка_закрыть = new()
        {
            Content = "Закрыть",
            IsDefault = true,
            IsCancel = true,
            Style = (Style)Resources[RalmebexAboutWindowStrings.КлючСтильЗакрыть()],
        };
        // An explicit Close is needed because IsCancel by itself closes a window only when it is
        // shown as a dialog.
        кнопка_закрыть.Click += (_, _) => Close();
        ряд_справа.Children.Add(кнопка_закрыть);
        подвал_кнопок.Children.Add(ряд_справа);

        Grid.SetRow(подвал_кнопок, 1);
        окно.Children.Add(подвал_кнопок);

        Content = окно;
    }

    //Раздел окна с заголовком; строки раздела добавляются вызывающим кодом.
    StackPanel СоздатьСтроку(string название)
    {
        // The heading TextBlock is always the first child; the caller appends records after it in
        // the order they should appear.
        StackPanel строка = new() { Margin = new Thickness(4, 2, 4, 12) };
        строка.Children.Add(new TextBlock { Text = название, Style = (Style)Resources[RalmebexAboutWindowStrings.КлючСтильПодпись()] });
        return строка;
    }

    //Строка «название — значение» в оформлении блока окна.
    Border СоздатьЗапись(string слева, string справа)
    {
        Border граница = new() { Style = (Style)Resources[RalmebexAboutWindowStrings.КлючСтильБлока()] };

        DockPanel панель = new();
        // The label stays on the left. The value, as the DockPanel's last child, fills the rest
        // and is right-aligned in grey.
        панель.Children.Add(new TextBlock { Text = слева, Foreground = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)) });
        панель.Children.Add(new TextBlock { Text = справа, HorizontalAlignment = HorizontalAlignment.Right, Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x5C, 0x5C)) });
        граница.Child = панель;
        return граница;
    }

    //Статус регистрации: зарегистрировано — зелёный, пробный период — синий, иначе — красный.
    void ОбновитьСтатус()
    {
        // Checks in priority order: a valid registration wins, then an active trial, and anything
        // else falls through to the red state.
        if (RegistrationService.TryGetRegistration(out string текст))
        {
            место_текст_статуса.Text = текст;
            место_текст_статуса.Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x7F, 0x37));
            return;
        }
        if (RegistrationService.IsTrialActive())
        {
            // The trial text comes from the strings class, not from the service, so it shows no
            // trial details.
            место_текст_статуса.Text = RalmebexAboutWindowStrings.ТекстПробногоПериода();
            место_текст_статуса.Foreground = new SolidColorBrush(Color.FromRgb(0x09, 0x69, 0xDA));
            return;
        }
        // Reuses the text returned by the failed TryGetRegistration call; C# requires the out
        // parameter to be assigned even when the call returns false, so the service chooses the
        // message shown in red.
        место_текст_статуса.Text = текст;
        место_текст_статуса.Foreground = new SolidColorBrush(Color.FromRgb(0xCF, 0x22, 0x2E));
    }

    static ResourceDictionary СоздатьРесурсаОкна()
    {
        // The parsed root is cast to ResourceDictionary, so a string with any other root element
        // throws InvalidCastException. Each call parses anew, so every window gets its own
        // dictionary instance.
        return (ResourceDictionary)XamlReader.Parse(RalmebexAboutWindowStrings.РесурсыОкна());
    }
}
