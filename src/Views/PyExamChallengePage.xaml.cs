using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamChallengePage : ContentPage
{
    /// <summary>
    /// The view model arrives already loaded with the challenge by its caller.
    /// </summary>
    public PyExamChallengePage(PyExamChallengeViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
