using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamQuestionBankPage : ContentPage
{
    /// <summary>
    /// View model arrives by constructor injection, so the page must be resolved from the service
    /// container.
    /// </summary>
    public PyExamQuestionBankPage(PyExamQuestionBankViewModel vm)
    {
        InitializeComponent();
        // Set after InitializeComponent so XAML bindings resolve against this view model.
        BindingContext = vm;
    }
}
