/*
 * Builds the item template for the question bank list, where each question becomes a bordered
 * card. The typed bindings are static fields shared by every card the template creates. The delete
 * button reaches the page's view model through BankList, and the question it belongs to is passed
 * to the command as its parameter.
 */
using Microsoft.Maui.Controls;
using PyStudio.Models;

namespace PyStudio.Views;

public partial class PyExamQuestionBankPage : ContentPage
{
    /// <summary>
    /// TwoWay, so ticking the check box writes back to the question's Selected instead of only
    /// showing it.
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
    /// Binds to the whole item, so the delete command receives the question object itself.
    /// </summary>
    internal static readonly BindingBase QuestionItemBinding =
        Binding.Create(static (PyExamBankQuestion question) => question, BindingMode.OneWay);

    /// <summary>
    /// One card per bank question: selection check box, question, unit, type badge and a delete
    /// button taking its command from the list's BindingContext, the page's view model.
    /// </summary>
    private DataTemplate CreateQuestionTemplate() => new(() =>
    {
        var check = new CheckBox { VerticalOptions = LayoutOptions.Center };
        check.SetBinding(CheckBox.IsCheckedProperty, QuestionSelectedBinding);

        var text = new Label { Style = StyleOf("ArenaBody"), LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2 };
        text.SetBinding(Label.TextProperty, QuestionTextBinding);
        var unit = new Label { Style = StyleOf("ArenaHelper") };
        unit.SetBinding(Label.TextProperty, QuestionUnitBinding);
        var texts = new VerticalStackLayout { VerticalOptions = LayoutOptions.Center, Children = { text, unit } };
        Grid.SetColumn(texts, 1);

        var badge = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        badge.SetValue(Label.TextColorProperty, FindResource("ArenaAccent"));
        badge.SetBinding(Label.TextProperty, QuestionTypeBadgeBinding);
        Grid.SetColumn(badge, 2);

        var delete = new Button { Text = "🗑", Style = StyleOf("ArenaIconButton"), TextColor = Color.FromArgb("#FB7185") };
        // Inside the template a card's BindingContext is its question, so without the explicit
        // BankList source this path would be looked up on the question instead of the view model.
        delete.SetBinding(Button.CommandProperty, new Binding("BindingContext.DeleteQuestionCommand", source: BankList));
        delete.SetBinding(Button.CommandParameterProperty, QuestionItemBinding);
        Grid.SetColumn(delete, 3);

        // Only the text column is Star, so it gets whatever width the three Auto columns leave. A
        // long question is cut off after two lines and doesn't push the badge or the delete button
        // out of view.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 10,
            Children = { check, texts, badge, delete }
        };
        return new Border { Style = StyleOf("ArenaListCard"), Content = grid };
    });
}
