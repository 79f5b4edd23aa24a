using Microsoft.Maui.Controls;
using PyStudio.ViewModels;

namespace PyStudio.Views;

/// <summary>
/// شاشة إدارة امتحان Py Exam: فتح/إغلاق،
/// مراجعة، جدولة، وتوليد روابط الطلاب.
/// </summary>
public partial class PyExamExamManagePage : ContentPage
{
    /// <summary>
    /// Each page gets its own view model, so state such as generated links is not shared between
    /// pages.
    /// </summary>
    public PyExamExamManagePage(Models.PyExamTeacherExam exam, PyExamApiService api)
    {
        InitializeComponent();
        // The XAML compiled bindings assume this view model type, so it must match x:DataType.
        BindingContext = new PyExamExamManageViewModel(exam, api);
    }
}
