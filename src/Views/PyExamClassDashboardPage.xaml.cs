using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamClassDashboardPage : ContentPage
{
    private readonly PyExamClassDashboardViewModel _vm;
    private bool _shown;

    /// <summary>
    /// The view model arrives loading its class (Load) from the caller.
    /// </summary>
    public PyExamClassDashboardPage(PyExamClassDashboardViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// Coming back from the preset library or a challenge review reloads the lists; the first
    /// appearance skips it, since Load has just started the same load.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_shown) _vm.RefreshCommand.Execute(null);
        _shown = true;
    }
}
