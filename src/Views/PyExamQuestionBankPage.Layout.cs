/*
 * Builds the page in code: a scrolling form and question list bound to the binding context's
 * properties and commands, above a bottom bar that shows only while a selection exists.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.ApplicationModel;

namespace PyStudio.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PyExamQuestionBankPage : ContentPage
{
    private CollectionView BankList;

    public PyExamQuestionBankPage()
    {
        InitializeComponent();
    }

    private static object FindResource(string key)
    {
        // A missing key, or no running app, yields null, which leaves the style unset.
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
            return value;
        return null;
    }

    private static Style StyleOf(string key) => FindResource(key) as Style;

    private void InitializeComponent()
    {
        this.SetBinding(TitleProperty, "Title");

        // Messages
        var errorLabel = new Label { Style = StyleOf("ArenaError") };
        errorLabel.SetBinding(Label.TextProperty, "ErrorMessage");
        errorLabel.SetBinding(IsVisibleProperty, "HasError");

        var successLabel = new Label { Style = StyleOf("ArenaSuccess") };
        successLabel.SetBinding(Label.TextProperty, "SuccessMessage");
        successLabel.SetBinding(IsVisibleProperty, "HasSuccess");

        // Ready-made questions card
        var seedStack = new VerticalStackLayout { Spacing = 8 };
        seedStack.Children.Add(new Label { Text = "📥 الأسئلة الجاهزة", Style = StyleOf("ArenaTitle") });
        seedStack.Children.Add(new Label
        {
            Text = "٦٥ سؤالاً من امتحانات بايثون الثلاثة — ٥٠ اختيار من متعدد و١٥ توقّع ناتج، بإجاباتها وشرحها.",
            Style = StyleOf("ArenaHelper")
        });
        var importButton = new Button { Text = "استيراد للبنك", Style = StyleOf("ArenaGoldButton") };
        importButton.SetBinding(Button.CommandProperty, "ImportSeedCommand");
        seedStack.Children.Add(importButton);
        var seedCard = new Border { Style = StyleOf("ArenaCardStyle"), Content = seedStack };

        // Manual question card
        var addStack = new VerticalStackLayout { Spacing = 8 };
        addStack.Children.Add(new Label { Text = "➕ إضافة سؤال يدوياً", Style = StyleOf("ArenaTitle") });

        addStack.Children.Add(new Label { Text = "نوع السؤال", Style = StyleOf("ArenaFieldLabel") });
        var typePicker = new Picker();
        typePicker.SetBinding(Picker.SelectedItemProperty, "QType");
        typePicker.ItemsSource = new string[] { "mcq", "code" };
        addStack.Children.Add(typePicker);

        addStack.Children.Add(new Label { Text = "الوحدة / الموضوع", Style = StyleOf("ArenaFieldLabel") });
        var unitEntry = new Entry { Placeholder = "مثال: الحلقات" };
        unitEntry.SetBinding(Entry.TextProperty, "QUnit");
        addStack.Children.Add(unitEntry);

        addStack.Children.Add(new Label { Text = "نص السؤال", Style = StyleOf("ArenaFieldLabel") });
        var textEditor = new Editor { Placeholder = "اكتب السؤال" };
        textEditor.SetBinding(Editor.TextProperty, "QText");
        textEditor.HeightRequest = 60;
        textEditor.AutoSize = EditorAutoSizeOption.TextChanges;
        addStack.Children.Add(textEditor);

        addStack.Children.Add(new Label { Text = "كود بايثون (اختياري)", Style = StyleOf("ArenaFieldLabel") });
        var codeEditor = new Editor { Placeholder = "print(...)" };
        codeEditor.SetBinding(Editor.TextProperty, "QCode");
        codeEditor.FontFamily = "JetBrainsMono";
        codeEditor.HeightRequest = 70;
        codeEditor.AutoSize = EditorAutoSizeOption.TextChanges;
        addStack.Children.Add(codeEditor);

        var mcqStack = new VerticalStackLayout { Spacing = 6 };
        mcqStack.SetBinding(IsVisibleProperty, "IsMcq");
        mcqStack.Children.Add(new Label { Text = "الاختيارات الأربعة", Style = StyleOf("ArenaFieldLabel") });
        for (int i = 1; i <= 4; i++)
        {
            var choiceEntry = new Entry { Placeholder = $"اختيار {i}" };
            choiceEntry.SetBinding(Entry.TextProperty, $"QChoice{i}");
            mcqStack.Children.Add(choiceEntry);
        }
        mcqStack.Children.Add(new Label { Text = "رقم الإجابة الصحيحة (1-4)", Style = StyleOf("ArenaFieldLabel") });
        var correctIndexEntry = new Entry();
        correctIndexEntry.SetBinding(Entry.TextProperty, "QCorrectIndexText");
        correctIndexEntry.Keyboard = Keyboard.Numeric;
        mcqStack.Children.Add(correctIndexEntry);
        addStack.Children.Add(mcqStack);

        var outputStack = new VerticalStackLayout { Spacing = 6 };
        outputStack.SetBinding(IsVisibleProperty, new Binding("IsMcq", converter: FindResource("PyInvertBool") as IValueConverter));
        outputStack.Children.Add(new Label { Text = "الناتج المتوقع بالضبط", Style = StyleOf("ArenaFieldLabel") });
        var answerEntry = new Entry();
        answerEntry.SetBinding(Entry.TextProperty, "QAnswer");
        answerEntry.FontFamily = "JetBrainsMono";
        outputStack.Children.Add(answerEntry);
        addStack.Children.Add(outputStack);

        addStack.Children.Add(new Label { Text = "الشرح (يظهر في المراجعة)", Style = StyleOf("ArenaFieldLabel") });
        var explanationEditor = new Editor { Placeholder = "اشرح لماذا هذه الإجابة صحيحة" };
        explanationEditor.SetBinding(Editor.TextProperty, "QExp");
        explanationEditor.HeightRequest = 60;
        explanationEditor.AutoSize = EditorAutoSizeOption.TextChanges;
        addStack.Children.Add(explanationEditor);

        var saveButton = new Button { Text = "حفظ في البنك", Style = StyleOf("ArenaButton") };
        saveButton.SetBinding(Button.CommandProperty, "AddQuestionCommand");
        addStack.Children.Add(saveButton);
        var addCard = new Border { Style = StyleOf("ArenaCardStyle"), Content = addStack };

        // Bank header
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };
        var countLabel = new Label();
        countLabel.SetBinding(Label.TextProperty, new Binding("Questions.Count", stringFormat: "أسئلة البنك ({0})"));
        countLabel.Style = StyleOf("ArenaTitle");
        countLabel.VerticalOptions = LayoutOptions.Center;
        headerGrid.Children.Add(countLabel);
        var selectAllButton = new Button { Text = "تحديد الكل", Style = StyleOf("ArenaOutlineButton"), Padding = new Thickness(12, 0) };
        Grid.SetColumn(selectAllButton, 1);
        selectAllButton.SetBinding(Button.CommandProperty, "SelectAllCommand");
        headerGrid.Children.Add(selectAllButton);

        // Question list
        BankList = new CollectionView();
        BankList.StyleId = "BankList";
        BankList.SetBinding(ItemsView.ItemsSourceProperty, "Questions");
        BankList.EmptyView = new Label
        {
            Text = "البنك فارغ — استورد الأسئلة الجاهزة أو أضف سؤالاً",
            HorizontalTextAlignment = TextAlignment.Center,
            Style = StyleOf("ArenaHelper"),
            Margin = new Thickness(0, 20)
        };
        BankList.ItemTemplate = CreateQuestionTemplate();

        var contentStack = new VerticalStackLayout { Padding = new Thickness(16), Spacing = 16 };
        contentStack.Children.Add(errorLabel);
        contentStack.Children.Add(successLabel);
        contentStack.Children.Add(seedCard);
        contentStack.Children.Add(addCard);
        contentStack.Children.Add(headerGrid);
        contentStack.Children.Add(BankList);

        var scroll = new ScrollView { Style = StyleOf("ArenaScrollBg"), Content = contentStack };
        Grid.SetRow(scroll, 0);

        // Selection bar
        var selectionBar = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(0) },
            Padding = new Thickness(12)
        };
        Grid.SetRow(selectionBar, 1);
        selectionBar.SetBinding(IsVisibleProperty, "HasSelection");
        selectionBar.SetAppTheme<object>(Border.StrokeProperty, FindResource("ArenaBorderLight"), FindResource("ArenaBorder"));
        selectionBar.SetAppTheme<object>(BackgroundColorProperty, FindResource("ArenaCardLight"), FindResource("ArenaCard"));

        var selectionStack = new VerticalStackLayout { Spacing = 8 };

        var selectionHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };
        var selectedCountLabel = new Label();
        selectedCountLabel.SetBinding(Label.TextProperty, new Binding("SelectedCount", stringFormat: "محدد: {0} سؤال"));
        selectedCountLabel.Style = StyleOf("ArenaBody");
        selectedCountLabel.FontAttributes = FontAttributes.Bold;
        selectedCountLabel.VerticalOptions = LayoutOptions.Center;
        selectionHeader.Children.Add(selectedCountLabel);
        var clearButton = new Button { Text = "إلغاء التحديد", Style = StyleOf("ArenaOutlineButton"), Padding = new Thickness(12, 0) };
        Grid.SetColumn(clearButton, 1);
        clearButton.SetBinding(Button.CommandProperty, "ClearSelectionCommand");
        selectionHeader.Children.Add(clearButton);
        selectionStack.Children.Add(selectionHeader);

        var actionsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8
        };
        var revisionButton = new Button { Text = "📚 مراجعة", Style = StyleOf("ArenaGoldButton") };
        Grid.SetColumn(revisionButton, 0);
        revisionButton.SetBinding(Button.CommandProperty, "CreateRevisionFromSelectionCommand");
        actionsGrid.Children.Add(revisionButton);
        var examButton = new Button { Text = "📝 امتحان", Style = StyleOf("ArenaButton") };
        Grid.SetColumn(examButton, 1);
        examButton.SetBinding(Button.CommandProperty, "CreateExamFromSelectionCommand");
        actionsGrid.Children.Add(examButton);
        selectionStack.Children.Add(actionsGrid);

        selectionBar.Content = selectionStack;

        var root = new Grid
        {
            Style = StyleOf("ArenaPageBg"),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto))
        };
        root.Children.Add(scroll);
        root.Children.Add(selectionBar);

        Content = root;
    }
}
