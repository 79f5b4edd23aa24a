/*
 * Builds the page's XAML-defined layout and binds it to the view model passed in.
 */
using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamPresetLibraryPage : ContentPage
{
    public PyExamPresetLibraryPage(PyExamPresetLibraryViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
