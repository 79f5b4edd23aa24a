/*
 * Builds the page's XAML-defined UI, then binds it to the view model passed to its constructor.
 */
using Microsoft.Maui.Controls;
using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamSeasonPage : ContentPage
{
    public PyExamSeasonPage(PyExamSeasonViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
