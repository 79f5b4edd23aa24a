using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamRevisionPlayerPage : ContentPage
{
    /// <summary>
    /// The view model arrives with its questions already loaded (LoadAsync) by its caller.
    /// </summary>
    public PyExamRevisionPlayerPage(PyExamRevisionPlayerViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
