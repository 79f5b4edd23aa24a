/*
 * Sets up the exam management page with a links list template, then binds it to the given view
 * model.
 */
using PyStudio.ViewModels;

namespace PyStudio.Views;
public partial class PyExamExamManagePage : ContentPage
{
    public PyExamExamManagePage(PyExamExamManageViewModel vm)
    {
        InitializeComponent();
        // LinksList is assigned by InitializeComponent, so its template can only be set after that
        // call.
        LinksList.ItemTemplate = CreateStudentLinkTemplate();
        BindingContext = vm;
    }
}
