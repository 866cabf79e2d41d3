using CommunityToolkit.Mvvm.ComponentModel;

namespace DaltaZo.ViewModels;

public partial class MainViewModel : ObservableObject
{
}
