using System.Collections.Generic;
using System.Linq;

namespace PyStudio.Views;

public partial class StdinInputPage : ContentPage
{
    /// <summary>
    /// Completed exactly once by Run, Cancel or the back button; TrySetResult makes a second tap a
    /// no-op, so the awaiting caller sees only the first choice.
    /// </summary>
    private readonly TaskCompletionSource<string?> _tcs = new();

    /// <summary>
    /// Create a page showing expected input prompts so the user knows what to type.
    /// </summary>
    public StdinInputPage(List<string> inputPrompts)
    {
        InitializeComponent();

        // Prompts are numbered from 1, e.g. ["a","b"] shows "1. a" and "2. b".
        if (inputPrompts.Count > 0)
        {
            HintLabel.Text = "Expected inputs in order:\n" +
                string.Join("\n", inputPrompts.Select((p, i) => $"  {i + 1}. {p}"));
        }
        else
        {
            HintLabel.Text = "Enter all program input values, one per line:";
        }
    }

    /// <summary>
    /// Waits for the user to submit values.
    /// Returns the full stdin string, or null if the user cancelled.
    /// </summary>
    public Task<string?> WaitForInputAsync() => _tcs.Task;

    private void OnRun(object? sender, EventArgs e)
    {
        // A null editor text counts as empty, so Run with nothing typed yields "\n".
        var text = StdinEditor.Text ?? "";
        // Ensure the input ends with a newline
        if (!text.EndsWith('\n')) text += "\n";
        // Result is set before the pop so the caller resumes with the text even if closing the
        // modal fails.
        _tcs.TrySetResult(text);
        MainThread.BeginInvokeOnMainThread(async () =>
            await Navigation.PopModalAsync());
    }

    /// <summary>The system back button closes the page as Cancel does.</summary>
    protected override bool OnBackButtonPressed()
    {
        _tcs.TrySetResult(null);
        return base.OnBackButtonPressed();
    }

    private void OnCancel(object? sender, EventArgs e)
    {
        _tcs.TrySetResult(null);
        MainThread.BeginInvokeOnMainThread(async () =>
            await Navigation.PopModalAsync());
    }
}
