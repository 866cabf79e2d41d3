/*
 * Fixed Russian captions, tooltips, prompts and messages for the assistant panel, plus two message
 * colours as hex strings.
 */
namespace DaltaZo.Views.AiSupport;

/// <summary>
/// Тексты и цвета панели помощника.
/// </summary>
internal static class AiPanelStrings
{
    /// <summary>
    /// These are const fields, so C# copies their values into the code that uses them at compile
    /// time; changing one takes a rebuild of that code.
    /// </summary>
    public const string Title = "Помощник";
    public const string NewChat = "Новый диалог";
    public const string NewChatTooltip = "Очистить переписку и начать заново";
    public const string Close = "✕";
    public const string CloseTooltip = "Закрыть панель помощника";
    public const string CancelEscalateTooltip = "Отменить обращение";
    public const string ContactTitle = "Обращение к специалисту";
    public const string ContactHint = "Оставьте телефон или e-mail — специалист свяжется с вами.";
    public const string SubmitEscalate = "Отправить";
    /// <summary>
    /// Ends with a single ellipsis character rather than three dots.
    /// </summary>
    public const string SubmittingEscalate = "Отправка…";
    public const string ThinkingStatus = "Помощник думает…";
    public const string DefaultStatus = "Готов ответить на вопрос";
    public const string InputPlaceholder = "Задайте вопрос о работе с программой…";
    public const string Send = "Спросить";
    public const string SendTooltip = "Отправить вопрос (Enter)";
    public const string WelcomeHint = "Здравствуйте! Спросите, например:";
    /// <summary>
    /// Each short label here is paired by name with a full question text ending in Question.
    /// </summary>
    public const string ProductionDim = "Размеры блоков";
    public const string ProductionDimQuestion = "Какие размеры блоков есть в каталоге и как добавить свой?";
    public const string LayoutPattern = "Раскладка рядов";
    public const string LayoutPatternQuestion = "Как программа раскладывает ряды и как сменить прямую раскладку на обратную?";
    public const string NamingTag = "Марки стен";
    public const string NamingTagQuestion = "Как задать марку стены и найти стену по марке?";
    public const string ClearedMessage = "Переписка очищена. Задайте новый вопрос.";
    /// <summary>
    /// The trailing space keeps whatever follows the arrow apart from it.
    /// </summary>
    public const string DirectActionPrefix = "▶ ";
    public const string LocateHighlight = "Показать на экране";
    public const string PrimaryEscalate = "Связаться со специалистом";
    public const string EscalateDeveloper = "Спросить специалиста";
    public const string DefaultErrorMessage = "Не удалось получить ответ. Попробуйте ещё раз позже.";
    /// <summary>
    /// Ends with a colon and a space, so a value appended to it reads after the separator.
    /// </summary>
    public const string RemainingPrefix = "Осталось вопросов на сегодня: ";
    public const string ContactRequiredMessage = "Укажите телефон или e-mail, чтобы специалист мог ответить.";
    public const string ContactRequiredTitle = "Нужны контакты";
    public const string DefaultEscalateFailureMessage = "Не удалось отправить обращение. Попробуйте ещё раз позже.";
    public const string EscalateFailureTitle = "Обращение не отправлено";

    // Colours of the message text.
    public const string UserMessageForeground = "#FF1F2937";
    /// <summary>
    /// Both colours use the #AARRGGBB form, where the leading FF is full opacity, so each can be
    /// parsed as a WPF colour string.
    /// </summary>
    public const string ShortAnswerForeground = "#FFB91C1C";
}
