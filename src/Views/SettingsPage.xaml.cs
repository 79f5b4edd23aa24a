/*
 * Builds the settings screen in code and binds it to a SettingsViewModel: a provider picker, a
 * Groq key and model card, an OpenAI key and model card, a save button and a banner ad. The
 * constructor builds the controls once. Entries and pickers push every user change straight into
 * the view model through event handlers, and the button runs the view model's save command. Each
 * time the page appears, the view model reloads and the two key entries are refilled from it.
 */
using PyStudio.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PyStudio.Helpers;

namespace PyStudio.Views;

public partial class SettingsPage : ContentPage
{
    private readonly SettingsViewModel _vm;
    /// <summary>
    /// Assigned in BuildUI, which the constructor calls, so both entries exist before OnAppearing
    /// reads them.
    /// </summary>
    private Entry _groqKeyEntry = null!;
    private Entry _openAiKeyEntry = null!;

    public SettingsPage(SettingsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
        // Must run after _vm is set, because BuildUI reads the view model's lists and current
        // selections.
        BuildUI();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Awaited, so the next two lines read the keys once they are loaded.
        await _vm.LoadAsync();
        // Setting Text fires the TextChanged handlers from BuildUI, which write the same value
        // back into the view model, with null turned into "".
        _groqKeyEntry.Text   = _vm.GroqApiKey;
        _openAiKeyEntry.Text = _vm.ApiKey;
    }

    private void BuildUI()
    {
        // The theme is read once, when the page is built, so changing the theme later does not
        // recolor this page. If Application.Current is null, the light colors are used.
        var isDark   = Application.Current?.RequestedTheme == AppTheme.Dark;
        var bgColor  = isDark ? Color.FromArgb("#0d1117") : Colors.White;
        var fgColor  = isDark ? Color.FromArgb("#e6edf3") : Color.FromArgb("#24292f");
        var cardBg   = isDark ? Color.FromArgb("#161b22") : Color.FromArgb("#f6f8fa");
        var subColor = Color.FromArgb("#8b949e");

        BackgroundColor = bgColor;

        // Provider picker
        var providerPicker = MakePicker(_vm.AvailableProviders, _vm.SelectedProvider, fgColor, cardBg);
        providerPicker.SelectedIndexChanged += (s, e) =>
        {
            // SelectedIndex is -1 when nothing is selected. Other indexes map into
            // AvailableProviders because the picker shows a copy of that list in the same order.
            if (providerPicker.SelectedIndex >= 0)
                _vm.SelectedProvider = _vm.AvailableProviders[providerPicker.SelectedIndex];
        };

        // Groq entry
        _groqKeyEntry = MakeEntry("gsk_...", "", fgColor, cardBg, subColor, isPassword: true);
        // Fires on every keystroke, so the view model always holds the current text. Saving still
        // needs the save button.
        _groqKeyEntry.TextChanged += (s, e) => _vm.GroqApiKey = e.NewTextValue ?? "";

        // Groq model picker
        var groqModelPicker = MakePicker(_vm.AvailableGroqModels, _vm.SelectedGroqModel, fgColor, cardBg);
        groqModelPicker.SelectedIndexChanged += (s, e) =>
        {
            if (groqModelPicker.SelectedIndex >= 0)
                _vm.SelectedGroqModel = _vm.AvailableGroqModels[groqModelPicker.SelectedIndex];
        };

        // OpenAI entry
        _openAiKeyEntry = MakeEntry("sk-...", "", fgColor, cardBg, subColor, isPassword: true);
        _openAiKeyEntry.TextChanged += (s, e) => _vm.ApiKey = e.NewTextValue ?? "";

        // OpenAI model picker
        var openAiModelPicker = MakePicker(_vm.AvailableModels, _vm.SelectedModel, fgColor, cardBg);
        openAiModelPicker.SelectedIndexChanged += (s, e) =>
        {
            if (openAiModelPicker.SelectedIndex >= 0)
                _vm.SelectedModel = _vm.AvailableModels[openAiModelPicker.SelectedIndex];
        };

        // Save button
        var saveBtn = new Button
        {
            Text            = "💾 Save Settings",
            Command         = _vm.SaveSettingsCommand,
            BackgroundColor = Color.FromArgb("#238636"),
            TextColor       = Colors.White,
            CornerRadius    = 8,
            HeightRequest   = 48,
            FontAttributes  = FontAttributes.Bold,
            FontSize        = 15
        };

        // Ad banner
        var adView = new Plugin.MauiMtAdmob.Controls.MTAdView
        {
            AdsId             = AdConfig.BannerId,
            HeightRequest     = 50,
            HorizontalOptions = LayoutOptions.Fill
        };

        // The card stack sits inside a ScrollView so the whole form can be reached on short
        // screens.
        var scroll = new ScrollView { BackgroundColor = bgColor };
        var content = new VerticalStackLayout
        {
            Padding         = new Thickness(20),
            Spacing         = 14,
            BackgroundColor = bgColor
        };

        content.Children.Add(new Label
        {
            Text           = "⚙️ Settings",
            FontSize       = 22,
            FontAttributes = FontAttributes.Bold,
            TextColor      = fgColor,
            Margin         = new Thickness(0, 8, 0, 4)
        });

        // AI Provider card
        content.Children.Add(Card(cardBg,
            Header("🤖 AI Provider", fgColor),
            Sub("Select which AI service to use", subColor),
            providerPicker));

        // Groq card
        content.Children.Add(Card(cardBg,
            Header("⚡ Groq  (Free & Fast)", Color.FromArgb("#56d364")),
            Sub("Get your free key at console.groq.com", subColor),
            Lbl("API Key", fgColor),
            _groqKeyEntry,
            Lbl("Model", fgColor),
            groqModelPicker));

        // OpenAI card
        content.Children.Add(Card(cardBg,
            Header("🧠 OpenAI", Color.FromArgb("#79c0ff")),
            Sub("Requires a paid subscription", subColor),
            Lbl("API Key", fgColor),
            _openAiKeyEntry,
            Lbl("Model", fgColor),
            openAiModelPicker));

        // Children appear top to bottom in the order they are added, so the button and then the ad
        // come last.
        content.Children.Add(saveBtn);
        content.Children.Add(adView);
        scroll.Content = content;
        Content = scroll;
    }

    private static Picker MakePicker(List<string> items, string selected, Color fg, Color bg)
    {
        // IndexOf returns -1 when the selection is not in the list. Math.Max then falls back to
        // the first item: "x" in ["a","b"] gives -1, so index 0. The change handler is attached
        // only after this returns, so this starting index is not written back to the view model.
        int idx = items.IndexOf(selected);
        return new Picker
        {
            ItemsSource        = new List<string>(items),
            SelectedIndex      = Math.Max(idx, 0),
            TextColor          = fg,
            BackgroundColor    = bg
        };
    }

    /// <summary>
    /// The text argument is always "" here. The key entries get their values later, in OnAppearing.
    /// </summary>
    private static Entry MakeEntry(string placeholder, string text, Color fg, Color bg, Color ph, bool isPassword = false)
        => new Entry { Placeholder = placeholder, Text = text, IsPassword = isPassword,
                       TextColor = fg, BackgroundColor = bg, PlaceholderColor = ph };

    private static Label Header(string text, Color color)
        => new Label { Text = text, TextColor = color, FontSize = 14, FontAttributes = FontAttributes.Bold };

    private static Label Sub(string text, Color color)
        => new Label { Text = text, TextColor = color, FontSize = 11 };

    private static Label Lbl(string text, Color color)
        => new Label { Text = text, TextColor = color, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };

    /// <summary>
    /// Stacks the given views in order, 8 units apart, inside a borderless Border with rounded
    /// corners of radius 10 and a background color.
    /// </summary>
    private static Border Card(Color bg, params View[] children)
    {
        var stack = new VerticalStackLayout { Spacing = 8 };
        foreach (var child in children) stack.Children.Add(child);
        return new Border
        {
            BackgroundColor = bg,
            StrokeThickness = 0,
            Padding         = new Thickness(16, 14),
            StrokeShape     = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(10) },
            Content         = stack
        };
    }
}
