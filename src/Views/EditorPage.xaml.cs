/*
 * Hosts the editor screen, with the injected EditorViewModel as its binding context.
 */
using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class EditorPage : ContentPage
{
    public EditorPage(EditorViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
