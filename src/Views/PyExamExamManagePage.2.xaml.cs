/*
 * Builds a management page for one exam entirely in code and binds every control to a
 * PyExamExamManageViewModel by property name, so the view model's state drives what is shown.
 * BuildLayout places the controls into four bordered cards under ContentHost, and ApplyTheme then
 * colours the page, the cards' direct labels and editors, and each generated link border.
 * ApplyTheme runs at construction, whenever the page appears, and on each ThemeChanged event.
 */
using System;
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PyStudio.Models;
using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamExamManagePage : ContentPage
{
    public PyExamExamManagePage(PyExamExamManageViewModel viewModel)
    {
        // BuildLayout needs the controls created by InitializeComponent, since it adds the cards
        // to ContentHost.
        InitializeComponent();
        BuildLayout();
        // Bindings created in BuildLayout use names only, so they resolve once this context is
        // assigned.
        BindingContext = viewModel;

        ThemeChanged += OnThemeChanged;
        // Runs after the cards exist, because ApplyTheme only reaches elements already under
        // ContentHost.
        ApplyTheme();
    }

    private PyExamExamManageViewModel? VM => BindingContext as PyExamExamManageViewModel;

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Link borders the item template creates after construction stay unstyled until this call
        // or a theme change.
        ApplyTheme();
    }

    private void OnThemeChanged(object? sender, EventArgs e) => ApplyTheme();

    private void BuildLayout()
    {
        var titleLabel = new Label { FontSize = 22, FontAttributes = FontAttributes.Bold };
        titleLabel.SetBinding(Label.TextProperty, nameof(PyExamExamManageViewModel.ExamTitle));

        var errorLabel = new Label { TextColor = Color.FromArgb("#EF5350") };
        errorLabel.SetBinding(Label.TextProperty, nameof(PyExamExamManageViewModel.ErrorMessage));
        errorLabel.SetBinding(IsVisibleProperty, nameof(PyExamExamManageViewModel.HasError));

        var successLabel = new Label { TextColor = Color.FromArgb("#2E7D32") };
        successLabel.SetBinding(Label.TextProperty, nameof(PyExamExamManageViewModel.SuccessMessage));
        // The error label uses the HasError flag for visibility, but this one is shown only when
        // SuccessMessage is neither null nor empty.
        successLabel.SetBinding(IsVisibleProperty, nameof(PyExamExamManageViewModel.SuccessMessage),
            converter: new IsStringNotNullOrEmptyConverter());

        var activeLabel = new Label();
        // The converter turns the flag into text, so Active = true shows "Active" and false shows
        // "Inactive".
        activeLabel.SetBinding(Label.TextProperty, nameof(PyExamExamManageViewModel.Active),
            converter: new BoolToObjectConverter { TrueObject = "Active", FalseObject = "Inactive" });

        var activeButton = new Button();
        // The button text names the opposite action: when Active is true it reads "Deactivate",
        // when false "Activate".
        activeButton.SetBinding(Button.TextProperty, nameof(PyExamExamManageViewModel.Active),
            converter: new BoolToObjectConverter { TrueObject = "Deactivate", FalseObject = "Activate" });
        activeButton.SetBinding(Button.CommandProperty, nameof(PyExamExamManageViewModel.ToggleActiveCommand));

        var reviewLabel = new Label();
        reviewLabel.SetBinding(Label.TextProperty, nameof(PyExamExamManageViewModel.ReviewOpen),
            converter: new BoolToObjectConverter { TrueObject = "Review open", FalseObject = "Review closed" });

        var reviewButton = new Button();
        reviewButton.SetBinding(Button.TextProperty, nameof(PyExamExamManageViewModel.ReviewOpen),
            converter: new BoolToObjectConverter { TrueObject = "Close review", FalseObject = "Open review" });
        reviewButton.SetBinding(Button.CommandProperty, nameof(PyExamExamManageViewModel.ToggleReviewCommand));

        var leagueButton = new Button { Text = "League" };
        leagueButton.SetBinding(Button.CommandProperty, nameof(PyExamExamManageViewModel.OpenLeagueCommand));

        var durationEntry = new Entry { Placeholder = "Duration (minutes)", Keyboard = Keyboard.Numeric };
        durationEntry.SetBinding(Entry.TextProperty, nameof(PyExamExamManageViewModel.DurationText));

        var fixedWindowCheck = new CheckBox();
        fixedWindowCheck.SetBinding(CheckBox.IsCheckedProperty, nameof(PyExamExamManageViewModel.UseFixedWindow));

        var startDatePicker = new DatePicker();
        startDatePicker.SetBinding(DatePicker.DateProperty, nameof(PyExamExamManageViewModel.StartDate));

        var startTimePicker = new TimePicker();
        startTimePicker.SetBinding(TimePicker.TimeProperty, nameof(PyExamExamManageViewModel.StartTime));

        var windowRow = new HorizontalStackLayout { Spacing = 8 };
        windowRow.Children.Add(startDatePicker);
        windowRow.Children.Add(startTimePicker);
        // The date and time pickers are hidden together whenever UseFixedWindow is false.
        windowRow.SetBinding(IsVisibleProperty, nameof(PyExamExamManageViewModel.UseFixedWindow));

        var saveWindowButton = new Button { Text = "Save" };
        saveWindowButton.SetBinding(Button.CommandProperty, nameof(PyExamExamManageViewModel.SaveWindowCommand));

        var webBaseUrlEntry = new Entry { Placeholder = "Web base URL" };
        webBaseUrlEntry.SetBinding(Entry.TextProperty, nameof(PyExamExamManageViewModel.WebBaseUrl));

        var generateButton = new Button { Text = "Generate links" };
        generateButton.SetBinding(Button.CommandProperty, nameof(PyExamExamManageViewModel.GenerateLinksCommand));

        var copyAllButton = new Button { Text = "Copy all links" };
        copyAllButton.SetBinding(Button.CommandProperty, nameof(PyExamExamManageViewModel.CopyAllLinksCommand));

        var linkList = new VerticalStackLayout { Spacing = 6 };
        // The layout makes one child per item in Links, so the list follows that collection.
        linkList.SetBinding(BindableLayout.ItemsSourceProperty, nameof(PyExamExamManageViewModel.Links));
        BindableLayout.SetItemTemplate(linkList, new DataTemplate(() =>
        {
            var linkLabel = new Label();
            // Binding to "." shows the item itself as text; the item is also the border's
            // BindingContext, which ApplyTheme later checks.
            linkLabel.SetBinding(Label.TextProperty, ".");
            return new Border { Padding = 10, Content = linkLabel };
        }));

        ContentHost.Children.Add(Card(titleLabel, errorLabel, successLabel));
        ContentHost.Children.Add(Card(activeLabel, activeButton, reviewLabel, reviewButton, leagueButton));
        ContentHost.Children.Add(Card(durationEntry, fixedWindowCheck, windowRow, saveWindowButton));
        ContentHost.Children.Add(Card(webBaseUrlEntry, generateButton, copyAllButton, linkList));
    }

    /// <summary>
    /// Stacks the given views top to bottom in argument order, 8 units apart, inside a padded
    /// Border.
    /// </summary>
    private static Border Card(params IView[] views)
    {
        var stack = new VerticalStackLayout { Spacing = 8 };
        foreach (var view in views) stack.Children.Add(view);
        return new Border { Padding = 12, Content = stack };
    }

    private void ApplyTheme()
    {
        var dark = AppThemeService.IsDarkMode;

        Background = dark ? Brush.Black : Colors.White;

        // Every element below ContentHost is walked, so the link borders generated inside linkList
        // are reached as well as the cards.
        foreach (var child in ContentHost.GetVisualTreeDescendants())
        {
            // Only borders get styled: the cards and the link borders. Other elements are skipped.
            if (child is not Border card) continue;

            // A border whose BindingContext is a PyExamStudentLink is a generated link entry; card
            // borders inherit the view model as their context instead.
            if (card.BindingContext is PyExamStudentLink link)
            {
                card.Background = dark
                    ? new SolidColorBrush(Color.FromArgb("#111111"))
                    : Brush.White;

                // Error takes precedence over submission: a link with IsError true gets the
                // #EF5350 stroke in both themes whatever IsSubmitted holds. Dark mode with only
                // IsSubmitted true gives #66BB6A, and with neither it gives #333333.
                card.Stroke = dark
                    ? new SolidColorBrush(link.IsError
                        ? Color.FromArgb("#EF5350")
                        : (link.IsSubmitted ? Color.FromArgb("#66BB6A") : Color.FromArgb("#333333")))
                    : new SolidColorBrush(link.IsError
                        ? Color.FromArgb("#EF5350")
                        : (link.IsSubmitted ? Color.FromArgb("#2E7D32") : Color.FromArgb("#DDDDDD")));

                // Stops here because a link border's content is a Label, not a stack, so the card
                // branch below would not apply.
                continue;
            }

            if (card.Content is VerticalStackLayout vsl)
            {
                // Only direct children of a card's stack are recoloured, so the pickers inside the
                // nested horizontal row keep their own colours.
                foreach (var item in vsl.Children)
                {
                    // Sets every directly placed label's text colour, including labels whose
                    // colour BuildLayout had already set.
                    if (item is Label lbl) lbl.TextColor = dark ? Colors.White : Colors.Black;
                    if (item is Editor ed)
                    {
                        ed.TextColor = dark ? Colors.White : Colors.Black;
                        ed.BackgroundColor = dark ? Color.FromArgb("#111111") : Colors.White;
                    }
                }
            }
        }
    }
}
