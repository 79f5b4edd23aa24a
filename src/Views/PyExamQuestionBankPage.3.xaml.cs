/*
 * Builds the whole question-bank page in code, binding every control by typed lambda bindings to a
 * PyExamQuestionBankViewModel taken from the page's BindingContext. The top half is a scrolling
 * form that shows status messages, imports sample questions and adds a new question. The bottom
 * half lists the questions. A selection bar for making a revision or an exam from the chosen
 * questions sits beneath them. The view model owns all state and actions, and the page only shows
 * that state and forwards button presses to commands.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamQuestionBankPage : ContentPage
{
    public PyExamQuestionBankPage()
    {
        // InitializeComponent runs first, so BuildLayout's final Content assignment replaces any
        // content the markup produced.
        InitializeComponent();

        BuildLayout();
    }

    private void BuildLayout()
    {
        // The page title follows the view model's Title rather than a fixed string.
        this.SetBinding(TitleProperty, static (PyExamQuestionBankViewModel vm) => vm.Title);

        var errorLabel = new Label { TextColor = Colors.Red };
        errorLabel.SetBinding(Label.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.ErrorMessage);
        // Text and visibility are bound separately, so the red label is hidden whenever HasError
        // is false, even if ErrorMessage still holds old text.
        errorLabel.SetBinding(IsVisibleProperty, static (PyExamQuestionBankViewModel vm) => vm.HasError);

        var successLabel = new Label { TextColor = Colors.Green };
        successLabel.SetBinding(Label.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.SuccessMessage);
        // The success label follows the same pattern as the error label, keyed on HasSuccess.
        successLabel.SetBinding(IsVisibleProperty, static (PyExamQuestionBankViewModel vm) => vm.HasSuccess);

        var importButton = new Button { Text = "Import sample questions" };
        importButton.SetBinding(Button.CommandProperty, static (PyExamQuestionBankViewModel vm) => vm.ImportSeedCommand);

        var typeEntry = new Entry { Placeholder = "Type" };
        typeEntry.SetBinding(Entry.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.QType);

        var unitEntry = new Entry { Placeholder = "Unit" };
        unitEntry.SetBinding(Entry.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.QUnit);

        var textEditor = new Editor { Placeholder = "Question", AutoSize = EditorAutoSizeOption.TextChanges };
        textEditor.SetBinding(Editor.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.QText);

        var codeEditor = new Editor { Placeholder = "Code", AutoSize = EditorAutoSizeOption.TextChanges };
        codeEditor.SetBinding(Editor.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.QCode);

        var choice1Entry = new Entry { Placeholder = "Choice 1" };
        choice1Entry.SetBinding(Entry.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.QChoice1);

        var choice2Entry = new Entry { Placeholder = "Choice 2" };
        choice2Entry.SetBinding(Entry.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.QChoice2);

        var choice3Entry = new Entry { Placeholder = "Choice 3" };
        choice3Entry.SetBinding(Entry.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.QChoice3);

        var choice4Entry = new Entry { Placeholder = "Choice 4" };
        choice4Entry.SetBinding(Entry.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.QChoice4);

        // The numeric keyboard only changes the on-screen keyboard. The value still travels as a
        // string to QCorrectIndexText, not as a number.
        var correctIndexEntry = new Entry { Placeholder = "Correct choice (1-4)", Keyboard = Keyboard.Numeric };
        correctIndexEntry.SetBinding(Entry.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.QCorrectIndexText);

        var mcqSection = new VerticalStackLayout
        {
            Spacing = 6,
            Children = { choice1Entry, choice2Entry, choice3Entry, choice4Entry, correctIndexEntry }
        };
        // The four choices and the correct-index entry are shown together only for multiple-choice
        // questions.
        mcqSection.SetBinding(IsVisibleProperty, static (PyExamQuestionBankViewModel vm) => vm.IsMcq);

        var answerEditor = new Editor { Placeholder = "Answer", AutoSize = EditorAutoSizeOption.TextChanges };
        answerEditor.SetBinding(Editor.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.QAnswer);

        var answerSection = new VerticalStackLayout
        {
            Children = { answerEditor }
        };
        // Inverting the same IsMcq flag makes the answer section the complement of the choice
        // section. For example, IsMcq true shows the choices and hides the answer, and false does
        // the opposite, so only one of them is on screen at a time.
        answerSection.SetBinding(IsVisibleProperty, static (PyExamQuestionBankViewModel vm) => vm.IsMcq,
            converter: new InvertedBoolConverter());

        var explanationEditor = new Editor { Placeholder = "Explanation", AutoSize = EditorAutoSizeOption.TextChanges };
        explanationEditor.SetBinding(Editor.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.QExp);

        var addButton = new Button { Text = "Add question" };
        addButton.SetBinding(Button.CommandProperty, static (PyExamQuestionBankViewModel vm) => vm.AddQuestionCommand);

        var countLabel = new Label { FontAttributes = FontAttributes.Bold };
        // The count is formatted into a fixed phrase, so 12 questions reads "Questions: 12".
        countLabel.SetBinding(Label.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.Questions.Count,
            stringFormat: "Questions: {0}");

        var selectAllButton = new Button { Text = "Select all" };
        selectAllButton.SetBinding(Button.CommandProperty, static (PyExamQuestionBankViewModel vm) => vm.SelectAllCommand);

        // The ScrollView lets the form grow past its grid row and scroll, since editors with
        // TextChanges auto-size can make it tall.
        var form = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 12,
                Spacing = 8,
                Children =
                {
                    errorLabel,
                    successLabel,
                    importButton,
                    typeEntry,
                    unitEntry,
                    textEditor,
                    codeEditor,
                    mcqSection,
                    answerSection,
                    explanationEditor,
                    addButton,
                    new HorizontalStackLayout
                    {
                        Spacing = 12,
                        Children = { countLabel, selectAllButton }
                    }
                }
            }
        };

        // No ItemTemplate or SelectionMode is set, so items show with the collection view's
        // default presentation and selection mode. The selection count shown below comes from the
        // view model, not from this control.
        var questionsView = new CollectionView();
        questionsView.SetBinding(ItemsView.ItemsSourceProperty, static (PyExamQuestionBankViewModel vm) => vm.Questions);

        var selectedLabel = new Label { VerticalTextAlignment = TextAlignment.Center };
        // SelectedCount 3 reads as "3 selected".
        selectedLabel.SetBinding(Label.TextProperty, static (PyExamQuestionBankViewModel vm) => vm.SelectedCount,
            stringFormat: "{0} selected");

        var clearButton = new Button { Text = "Clear" };
        clearButton.SetBinding(Button.CommandProperty, static (PyExamQuestionBankViewModel vm) => vm.ClearSelectionCommand);

        var revisionButton = new Button { Text = "Create revision" };
        revisionButton.SetBinding(Button.CommandProperty, static (PyExamQuestionBankViewModel vm) => vm.CreateRevisionFromSelectionCommand);

        var examButton = new Button { Text = "Create exam" };
        examButton.SetBinding(Button.CommandProperty, static (PyExamQuestionBankViewModel vm) => vm.CreateExamFromSelectionCommand);

        var selectionBar = new HorizontalStackLayout
        {
            Padding = 12,
            Spacing = 8,
            Children = { selectedLabel, clearButton, revisionButton, examButton }
        };
        // When there is no selection the bar is hidden and its Auto row shrinks to nothing, which
        // gives that space to the form and the list.
        selectionBar.SetBinding(IsVisibleProperty, static (PyExamQuestionBankViewModel vm) => vm.HasSelection);

        // Rows are form, list and selection bar. The bar takes its natural height, and the form
        // and the list share what is left, so a tall form scrolls inside its own half.
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        // Grid.Add takes the column before the row, so these three calls stack form, list and bar
        // in rows 0, 1 and 2 of the single column.
        grid.Add(form, 0, 0);
        grid.Add(questionsView, 0, 1);
        grid.Add(selectionBar, 0, 2);

        // Assigning the grid as Content makes it the page's entire visual tree.
        Content = grid;
    }
}
