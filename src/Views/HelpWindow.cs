/*
 * Builds a non-modal help window with two tabs of fixed text and opens it on one of them. Callers
 * use ShowHelp or ShowQuickStart, and both go through Show. Show constructs a new window, selects
 * a tab by index and shows it without blocking. The constructor adds the index page first and the
 * quick start second, and the indices 0 and 1 in the public methods depend on that order.
 */
using System.Windows;
using System.Windows.Controls;

namespace DaltaZo.Views;

/// <summary>
/// The help window: the index of the program's parts and the quick start, one tab each.
/// </summary>
public class HelpWindow : Window
{
    /// <summary>
    /// Paragraphs are separated by blank lines ("\n\n"). The TextBlock wraps the text, so how long
    /// these source lines are has no effect on the layout.
    /// </summary>
    private const string IndexText =
        "Проект: меню «Проект» — новый, открыть, сохранить, сохранить как, выход; «Правка» — отменить, повторить, удалить выбранное; «Запомнить параметры выбранного» и «Вставить в выбранное» копируют блоки (в 3D), проёмы и параметры стен.\n\n" +
        "План 2D: узлы, стены, прямоугольники, дуги, контуры, размеры и проёмы (окно, дверь, ворота, пустой проём). " +
        "Связи: вертикаль, горизонталь, перпендикуляр, параллель, равная длина, точка на линии. " +
        "Колесо мыши — масштаб, средняя кнопка — сдвиг, рамка — выбор нескольких элементов.\n\n" +
        "Планы и этажи: панель планов добавляет, выбирает и копирует планы и контуры.\n\n" +
        "Раскладка: «Раскладка» → «Пересчитать раскладку» раскладывает ряды блоков по стенам; «Автоматический пересчёт» делает это после каждой правки.\n\n" +
        "Вид 3D: перемещение и поворот блоков, линейка, выравнивание, вставка блоков, стен и углов, перемычки и плиты, армирование, слои, карта напряжений.\n\n" +
        "Развёртки стен и листы чертежей: развёртка каждой стены, экспорт одной или всех развёрток, листы PDF плана 2D, 3D и архитектурного плана.\n\n" +
        "Склад: спецификация, обрезки и остатки пользователя; экспорт в PDF, Excel и XML.\n\n" +
        "Каталог блоков и настройки — в меню «Проект», конструктивный расчёт — в меню «Конструктив», помощник — в меню «Помощник», сведения о программе, регистрация и проверка обновлений — «Справка» → «О программе».";

    /// <summary>
    /// The numbering is part of the text itself, one step per line, rather than a list control.
    /// </summary>
    private const string QuickStartText =
        "1. Создайте проект («Проект» → «Новый»).\n" +
        "2. На плане 2D выберите «Черчение» → «Линия» и щёлкайте по углам здания; затем «Контур» и щёлкните по стенам, чтобы собрать из них контур.\n" +
        "3. Выделите стену и задайте в инспекторе толщину, систему блоков и число рядов.\n" +
        "4. Добавьте проёмы: выберите тип проёма и щёлкните по стене.\n" +
        "5. Выберите «Раскладка» → «Пересчитать раскладку» (при автоматическом пересчёте раскладка обновляется сама): программа разложит блоки по рядам.\n" +
        "6. Проверьте результат: «Вид» → «3D-вид» и «Вид» → «Студия чертежей» (развёртки стен).\n" +
        "7. Откройте «Вид» → «Склад», чтобы увидеть спецификацию и обрезки, и экспортируйте её.\n" +
        "8. Сохраните проект («Проект» → «Сохранить»).";

    /// <summary>
    /// Kept as a field so that Show can pick the starting page after the constructor has filled the
    /// tabs.
    /// </summary>
    private readonly TabControl _tabs = new();

    private HelpWindow(Window owner)
    {
        Title = "Справка";
        Width = 640;
        Height = 520;
        Owner = owner;
        // CenterOwner has nothing to centre on when no owner is given, so a null owner falls back
        // to the screen centre.
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        _tabs.Items.Add(CreatePage("Содержание", IndexText));
        _tabs.Items.Add(CreatePage("Быстрый старт", QuickStartText));
        Content = _tabs;
    }

    /// <summary>
    /// The ScrollViewer shows a vertical bar only when the wrapped text is taller than the page.
    /// </summary>
    private static TabItem CreatePage(string header, string text) => new()
    {
        Header = header,
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) }
        }
    };

    public static void ShowHelp(Window owner) => Show(owner, 0);

    public static void ShowQuickStart(Window owner) => Show(owner, 1);

    /// <summary>
    /// Each call opens a new window, and nothing here reuses or closes help windows that are
    /// already open.
    /// </summary>
    private static void Show(Window owner, int page)
    {
        var window = new HelpWindow(owner);
        window._tabs.SelectedIndex = page;
        // Show is used rather than ShowDialog, so the owner stays usable while help is open. With
        // an owner set, the help window stays above it and closes with it.
        window.Show();
    }
}
