/*
 * Builds the exam editor screen entirely in code. Each control binds by property name to a
 * PyExamExamEditorViewModel that is expected to be the page's BindingContext. Typed text and
 * choices flow into the view model, and the Add question, Remove and Save exam buttons only invoke
 * its commands. The form edits one draft question at a time, while the list at the bottom shows
 * the collected Questions.
 */
using CommunityToolkit.Maui.Converters;
using PyStudio.Models;
using PyStudio.ViewModels;

namespace PyStudio.Views;

public partial class PyExamExamEditorPage : ContentPage
{
    /// <summary>
    /// The bindings name only a path and no source, so they all resolve against the page's current
    /// BindingContext. Assigning Content at the end replaces anything the page showed before.
    /// </summary>
    private void BuildEditorLayout()
    {
        this.SetBinding(TitleProperty, nameof(PyExamExamEditorViewModel.Title));

        // One converter instance serves both bindings that need the opposite of a flag: the "One
        // class" radio and the free-text answer panel.
        var inverted = new InvertedBoolConverter();

        var errorLabel = new Label { TextColor = Colors.Red };
        // Text and visibility come from two separate view model properties, so the label appears
        // only while HasError is true, whatever ErrorMessage holds.
        errorLabel.SetBinding(Label.TextProperty, nameof(PyExamExamEditorViewModel.ErrorMessage));
        errorLabel.SetBinding(IsVisibleProperty, nameof(PyExamExamEditorViewModel.HasError));

        var examTitleEntry = new Entry { Placeholder = "Exam title" };
        examTitleEntry.SetBinding(Entry.TextProperty, nameof(PyExamExamEditorViewModel.ExamTitle));

        // The numeric keyboard is only an input hint and the entry still binds to a string, so
        // parsing and range checks for the pass mark and duration are left to the view model.
        var passMarkEntry = new Entry { Placeholder = "Pass mark", Keyboard = Keyboard.Numeric };
        passMarkEntry.SetBinding(Entry.TextProperty, nameof(PyExamExamEditorViewModel.PassMarkText));

        var durationEntry = new Entry { Placeholder = "Duration (minutes)", Keyboard = Keyboard.Numeric };
        durationEntry.SetBinding(Entry.TextProperty, nameof(PyExamExamEditorViewModel.DurationText));

        // Both radios share the ExamScope group, so checking one unchecks the other.
        var scopeAllRadio = new RadioButton { Content = "All students", GroupName = "ExamScope" };
        scopeAllRadio.SetBinding(RadioButton.IsCheckedProperty, nameof(PyExamExamEditorViewModel.ScopeIsAll));

        var scopeClassRadio = new RadioButton { Content = "One class", GroupName = "ExamScope" };
        // This radio binds to the same ScopeIsAll flag through the inverter. For example,
        // ScopeIsAll true checks "All students" and leaves this unchecked, and checking this
        // writes back false.
        scopeClassRadio.SetBinding(RadioButton.IsCheckedProperty, nameof(PyExamExamEditorViewModel.ScopeIsAll), converter: inverted);

        // The picker stays visible for either scope; only the view model decides whether
        // SelectedClass matters.
        var classPicker = new Picker { Title = "Class" };
        classPicker.SetBinding(Picker.ItemsSourceProperty, nameof(PyExamExamEditorViewModel.Classes));
        classPicker.SetBinding(Picker.SelectedItemProperty, nameof(PyExamExamEditorViewModel.SelectedClass));

        var typeEntry = new Entry { Placeholder = "Question type" };
        typeEntry.SetBinding(Entry.TextProperty, nameof(PyExamExamEditorViewModel.QType));

        var unitEntry = new Entry { Placeholder = "Unit" };
        unitEntry.SetBinding(Entry.TextProperty, nameof(PyExamExamEditorViewModel.QUnit));

        var textEditor = new Editor { Placeholder = "Question text", AutoSize = EditorAutoSizeOption.TextChanges };
        textEditor.SetBinding(Editor.TextProperty, nameof(PyExamExamEditorViewModel.QText));

        var codeEditor = new Editor { Placeholder = "Code", FontFamily = "Consolas", AutoSize = EditorAutoSizeOption.TextChanges };
        codeEditor.SetBinding(Editor.TextProperty, nameof(PyExamExamEditorViewModel.QCode));

        var choice1Entry = new Entry { Placeholder = "Choice 1" };
        choice1Entry.SetBinding(Entry.TextProperty, nameof(PyExamExamEditorViewModel.QChoice1));

        var choice2Entry = new Entry { Placeholder = "Choice 2" };
        choice2Entry.SetBinding(Entry.TextProperty, nameof(PyExamExamEditorViewModel.QChoice2));

        var choice3Entry = new Entry { Placeholder = "Choice 3" };
        choice3Entry.SetBinding(Entry.TextProperty, nameof(PyExamExamEditorViewModel.QChoice3));

        var choice4Entry = new Entry { Placeholder = "Choice 4" };
        choice4Entry.SetBinding(Entry.TextProperty, nameof(PyExamExamEditorViewModel.QChoice4));

        // The correct choice is kept as text, and the placeholder asks for a number from 1 to 4
        // matching the four entries above.
        var correctIndexEntry = new Entry { Placeholder = "Correct choice (1-4)", Keyboard = Keyboard.Numeric };
        correctIndexEntry.SetBinding(Entry.TextProperty, nameof(PyExamExamEditorViewModel.QCorrectIndexText));

        var mcqPanel = new VerticalStackLayout
        {
            Spacing = 6,
            Children = { choice1Entry, choice2Entry, choice3Entry, choice4Entry, correctIndexEntry }
        };
        // mcqPanel shows when IsMcq is true and answerPanel when it is false, so exactly one
        // answer form is visible at a time.
        mcqPanel.SetBinding(IsVisibleProperty, nameof(PyExamExamEditorViewModel.IsMcq));

        var answerEntry = new Entry { Placeholder = "Answer" };
        answerEntry.SetBinding(Entry.TextProperty, nameof(PyExamExamEditorViewModel.QAnswer));

        var answerPanel = new VerticalStackLayout { Children = { answerEntry } };
        answerPanel.SetBinding(IsVisibleProperty, nameof(PyExamExamEditorViewModel.IsMcq), converter: inverted);

        var explanationEditor = new Editor { Placeholder = "Explanation", AutoSize = EditorAutoSizeOption.TextChanges };
        explanationEditor.SetBinding(Editor.TextProperty, nameof(PyExamExamEditorViewModel.QExp));

        var addQuestionButton = new Button { Text = "Add question" };
        addQuestionButton.SetBinding(Button.CommandProperty, nameof(PyExamExamEditorViewModel.AddQuestionCommand));

        var questionCountLabel = new Label { FontAttributes = FontAttributes.Bold };
        // A dotted path is needed here because nameof cannot name the nested Count. With three
        // drafts the label reads "Questions: 3".
        questionCountLabel.SetBinding(Label.TextProperty, "Questions.Count", stringFormat: "Questions: {0}");

        var questionList = new CollectionView();
        questionList.SetBinding(ItemsView.ItemsSourceProperty, nameof(PyExamExamEditorViewModel.Questions));
        // Each draft row is a two-column grid: the question text fills the star column and
        // truncates at the tail, and the Remove button takes only the width it needs.
        questionList.ItemTemplate = new DataTemplate(() =>
        {
            var questionText = new Label { VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation };
            questionText.SetBinding(Label.TextProperty, nameof(PyExamQuestionDraft.Q));
            var removeButton = new Button { Text = "Remove" };
            // The item's BindingContext is the draft, so the command comes from the list's, the view model.
            removeButton.SetBinding(Button.CommandProperty, new Binding("BindingContext." + nameof(PyExamExamEditorViewModel.RemoveQuestionCommand), source: questionList));
            // "." passes the row's own draft as the parameter, so the remove command knows which
            // item to take out.
            removeButton.SetBinding(Button.CommandParameterProperty, ".");
            Grid.SetColumn(removeButton, 1);
            return new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8, Children = { questionText, removeButton } };
        });

        var saveButton = new Button { Text = "Save exam" };
        saveButton.SetBinding(Button.CommandProperty, nameof(PyExamExamEditorViewModel.SaveExamCommand));

        // The whole form sits in a ScrollView because it is taller than most screens, and the
        // order of Children is the top-to-bottom order on screen.
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 16,
                Spacing = 10,
                Children =
                {
                    errorLabel,
                    examTitleEntry,
                    passMarkEntry,
                    durationEntry,
                    scopeAllRadio,
                    scopeClassRadio,
                    classPicker,
                    typeEntry,
                    unitEntry,
                    textEditor,
                    codeEditor,
                    mcqPanel,
                    answerPanel,
                    explanationEditor,
                    addQuestionButton,
                    questionCountLabel,
                    questionList,
                    saveButton
                }
            }
        };
    }
}
