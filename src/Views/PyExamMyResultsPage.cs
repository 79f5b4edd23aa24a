using PyStudio.ViewModels;

namespace PyStudio.Views;

// The page's own file: PyExamMyResultsPage.xaml.cs holds part of PyExamExamManagePage.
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
