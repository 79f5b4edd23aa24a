using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamExamReviewPage : ContentPage
{
    /// <summary>
    /// The view model arrives already loaded (LoadAsync) by its caller.
    /// </summary>
    public PyExamExamReviewPage(PyExamExamReviewViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
