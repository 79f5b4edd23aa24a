/*
 * Page whose constructor receives its view model and uses it as the binding context.
 */
using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamRevisionsPage : ContentPage
{
    public PyExamRevisionsPage(PyExamRevisionsViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
