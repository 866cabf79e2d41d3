namespace RALMEBEXCreator.Resources;

/// <summary>XAML resources of the dialogs built in code.</summary>
internal static class XamlTemplates
{
    /// <summary>Button styles of <see cref="UpdateAvailableWindow"/>: WinFormButton and WinAccentButton.</summary>
    public const string UpdateAvailableDialogResources = """
        <ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
            <Style x:Key="WinFormButton" TargetType="Button">
                <Setter Property="MinWidth" Value="96" />
                <Setter Property="Height" Value="28" />
                <Setter Property="Padding" Value="12,0" />
                <Setter Property="Cursor" Value="Hand" />
                <Setter Property="Background" Value="#FDFDFD" />
                <Setter Property="BorderBrush" Value="#ADADAD" />
                <Setter Property="Foreground" Value="#141414" />
            </Style>
            <Style x:Key="WinAccentButton" TargetType="Button" BasedOn="{StaticResource WinFormButton}">
                <Setter Property="Background" Value="#0969DA" />
                <Setter Property="BorderBrush" Value="#0757B5" />
                <Setter Property="Foreground" Value="White" />
            </Style>
        </ResourceDictionary>
        """;
}
