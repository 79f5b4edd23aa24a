using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamPage : ContentPage
{
    private readonly PyExamViewModel _vm;

    /// <summary>
    /// The PyExam tab; made by DI with its view model.
    /// </summary>
    public PyExamPage(PyExamViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// Returning to the tab reloads access, role, class and lists, since any pushed page may have
    /// changed them.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.Refresh();
    }
}
