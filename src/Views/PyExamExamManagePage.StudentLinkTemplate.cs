/*
 * Builds, in code, the item template for a list of student links: each card shows the link's name
 * and a one-line, tail-truncated URL on the left and a copy button on the right. Styles and colors
 * are looked up first in this page's resources, then in the application's, and a missing key
 * yields null. The copy button runs the command from the list's binding context and passes the
 * item itself.
 */
using PyStudio.Models;

namespace PyStudio.Views;

public partial class PyExamExamManagePage : ContentPage
{
    private DataTemplate CreateStudentLinkTemplate()
    {
        // The factory runs once per item, so each card gets its own set of controls.
        return new DataTemplate(CreateStudentLinkCard);
    }

    private Border CreateStudentLinkCard()
    {
        var card = new Border();
        card.SetValue(VisualElement.StyleProperty, FindStaticResource("ArenaListCard"));

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };

        var textStack = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(textStack, 0);

        var nameLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 14
        };
        nameLabel.SetBinding(Label.TextProperty, static (PyExamStudentLink link) => link.Name);
        textStack.Children.Add(nameLabel);

        var urlLabel = new Label
        {
            FontSize = 12
        };
        urlLabel.SetBinding(Label.TextProperty, static (PyExamStudentLink link) => link.Url);
        urlLabel.SetValue(Label.TextColorProperty, FindStaticResource("ArenaMuted"));
        urlLabel.LineBreakMode = LineBreakMode.TailTruncation;
        urlLabel.MaxLines = 1;
        textStack.Children.Add(urlLabel);

        grid.Children.Add(textStack);

        var copyButton = new Button
        {
            Text = "📋"
        };
        Grid.SetColumn(copyButton, 1);
        copyButton.SetValue(Button.TextColorProperty, FindStaticResource("ArenaAccent"));
        copyButton.SetValue(VisualElement.StyleProperty, FindStaticResource("ArenaIconButton"));
        // Each card's own binding context is its link, so the command is reached through
        // LinksList's binding context instead.
        copyButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.CopyLinkCommand", source: LinksList));
        // Path "." passes the whole link object as the parameter.
        copyButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
        grid.Children.Add(copyButton);

        card.Content = grid;
        return card;
    }

    private object? FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
        {
            return value;
        }

        // Comparing with true treats a missing application the same as a missing key.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
        {
            return value;
        }

        return null;
    }
}
