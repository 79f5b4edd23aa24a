using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using PyStudio.ViewModels;
using static Microsoft.Maui.Controls.Shapes.Path;
using Colors = Microsoft.Maui.Graphics.Colors;
using Grid = Microsoft.Maui.Controls.Grid;
using Rectangle = Microsoft.Maui.Controls.Shapes.Rectangle;
using Font = Microsoft.Maui.Font;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace PyStudio.Views;
public partial class PyExamExamManagePage : ContentPage
{
    /// <summary>
    /// Built from the injected view model, so the page always shows the instance handed to it
    /// instead of creating its own.
    /// </summary>
    public PyExamExamManagePage(PyExamExamManageViewModel vm)
    {
        InitializeComponent();
        LinksList.ItemTemplate = CreateStudentLinkTemplate();
        // Set after InitializeComponent so bindings declared in markup resolve against this view
        // model.
        BindingContext = vm;
    }
}
