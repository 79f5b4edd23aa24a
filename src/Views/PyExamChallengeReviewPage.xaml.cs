/*
 * Page that loads its XAML layout and binds it to the supplied review view model.
 */
using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamChallengeReviewPage : ContentPage
{
    public PyExamChallengeReviewPage(PyExamChallengeReviewViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
