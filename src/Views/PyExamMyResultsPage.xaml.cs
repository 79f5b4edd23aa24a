using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamMyResultsPage : ContentPage
{
    /// <summary>
    /// The view model starts its own first load when it is made.
    /// </summary>
    public PyExamMyResultsPage(PyExamMyResultsViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
