/*
 * Builds the page's XAML-declared layout, then makes the supplied view model its binding source.
 */
using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamExamLeaguePage : ContentPage
{
    public PyExamExamLeaguePage(PyExamExamLeagueViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
