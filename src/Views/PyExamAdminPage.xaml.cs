using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamAdminPage : ContentPage
{
    private readonly PyExamAdminViewModel _vm;

    public PyExamAdminPage(PyExamAdminViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>The class list is reloaded each time the page appears, so a class deleted or made elsewhere shows.</summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.RefreshCommand.Execute(null);
    }
}
