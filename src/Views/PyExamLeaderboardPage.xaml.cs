using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamLeaderboardPage : ContentPage
{
    /// <summary>
    /// The view model arrives loaded with its class by the caller; it fetches the report itself.
    /// </summary>
    public PyExamLeaderboardPage(PyExamLeaderboardViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
