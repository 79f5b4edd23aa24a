/*
 * Page that builds its markup-defined controls, then binds them to the supplied view model.
 */
using PyStudio.ViewModels;

namespace PyStudio.Views;

/// <summary>
/// 题库练习页 —— 5 大科统一题库，类型含：单选/多选/填空/程序填空/程序题。
/// </summary>
public partial class PyExamQuestionBankPage : ContentPage
{
    public PyExamQuestionBankPage(PyExamQuestionBankViewModel vm)
    {
        InitializeComponent();
        // Child elements inherit this context, so markup bindings resolve against the view model.
        BindingContext = vm;
    }
}
