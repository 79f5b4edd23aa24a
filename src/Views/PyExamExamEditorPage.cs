using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamExamEditorPage : ContentPage
{
    public PyExamExamEditorPage(PyExamExamEditorViewModel vm)
    {
        BuildEditorLayout();
        // Every binding, including the delete buttons reaching RemoveQuestionCommand through
        // the question list, resolves against this object.
        BindingContext = vm;
    }
}
