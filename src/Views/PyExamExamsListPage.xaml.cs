using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamExamsListPage : ContentPage
{
    private readonly PyExamExamsListViewModel _vm;

    public PyExamExamsListPage(PyExamExamsListViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>The list is reloaded each time the page appears, so an exam saved in the editor shows on return.</summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.RefreshCommand.Execute(null);
    }
}
