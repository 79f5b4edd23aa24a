using Microsoft.Maui.Controls;
using PyStudio.Models;

namespace PyStudio.Views;

public partial class PyExamQuestionBankPage : ContentPage
{
    /// <summary>
    /// TwoWay so toggling the control writes the selection flag back to the question instead of
    /// only displaying it.
    /// </summary>
    internal static readonly BindingBase QuestionSelectedBinding =
        Binding.Create(static (PyExamBankQuestion question) => question.Selected, BindingMode.TwoWay);

    internal static readonly BindingBase QuestionTextBinding =
        Binding.Create(static (PyExamBankQuestion question) => question.Q);

    internal static readonly BindingBase QuestionUnitBinding =
        Binding.Create(static (PyExamBankQuestion question) => question.Unit);

    internal static readonly BindingBase QuestionTypeBadgeBinding =
        Binding.Create(static (PyExamBankQuestion question) => question.TypeBadge, BindingMode.OneWay);

    /// <summary>
    /// Binds to the item itself, so list controls receive the whole question rather than one of its
    /// properties.
    /// </summary>
    internal static readonly BindingBase QuestionItemBinding =
        Binding.Create(static (PyExamBankQuestion question) => question, BindingMode.OneWay);
}
