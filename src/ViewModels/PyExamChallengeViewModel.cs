/*
 * Runs a student's code for one challenge, grades the output against the expected output and
 * submits the result. Load must be called first: it resets the result fields, fills the editor
 * with the starter code, and stores the class code, challenge id and expected output used later.
 * RunAndSubmit executes the code through the Python executor and grades successful output line by
 * line with GradeOutput. It then sets the message and pass flag and sends the score, code and
 * output to the exam service. A failed run scores zero but is still submitted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PyStudio.Models;
using PyStudio.Services.Interfaces;

namespace PyStudio.ViewModels
{
    /// <summary>صفحة تحدي طالب: كتابة الكود + تشغيل + مطابقة النتيجة مع الناتج المتوقع.</summary>
    public partial class PyExamChallengeViewModel : BaseViewModel
    {
        private readonly IPyExamService _exam;
        private readonly IPythonExecutor _python;

        private string _classCode = "";
        private string _challengeId = "";
        /// <summary>
        /// Held as a plain field rather than an observable property; only GradeOutput reads it.
        /// </summary>
        private string _expectedOutput = "";

        [ObservableProperty] private string _challengeTitle = "";
        [ObservableProperty] private string _description = "";
        [ObservableProperty] private string _code = "";
        [ObservableProperty] private string _output = "";
        [ObservableProperty] private string _resultMessage = "";
        [ObservableProperty] private bool _lastRunPassed;
        [ObservableProperty] private bool _hasResult;
        [ObservableProperty] private int _maxScore = 10;

        public PyExamChallengeViewModel(IPyExamService exam, IPythonExecutor python)
        {
            _exam = exam;
            _python = python;
        }

        public void Load(string classCode, PyExamChallenge challenge)
        {
            _classCode = classCode;
            _challengeId = challenge.Id;
            _expectedOutput = challenge.ExpectedOutput;
            ChallengeTitle = challenge.Title;
            Description = challenge.Description;
            Code = challenge.StarterCode;
            MaxScore = challenge.MaxScore;
            HasResult = false;
            Output = "";
            ResultMessage = "";
        }

        [RelayCommand]
        private async Task RunAndSubmit()
        {
            await RunSafe(async () =>
            {
                var res = await _python.ExecuteAsync(Code);
                // On failure the error text is shown in place of output, and that text is what
                // gets submitted as Output.
                Output = res.Success ? res.Output : res.Error;

                int score;
                double ratio;
                if (!res.Success)
                {
                    score = 0;
                    ratio = 0;
                }
                else
                {
                    (score, ratio) = GradeOutput(res.Output);
                }

                // Passing requires every expected line to match; partial credit earns a nonzero
                // score, but passed stays false.
                var passed = ratio >= 1.0;
                LastRunPassed = passed;
                ResultMessage = ratio >= 1.0
                    ? $"✅ صحيح بالكامل! النتيجة: {score}/{MaxScore}"
                    : ratio > 0
                        ? $"⚠️ إجابة جزئية. النتيجة: {score}/{MaxScore}"
                        : $"❌ الناتج غير مطابق للمتوقع. النتيجة: 0/{MaxScore}";
                HasResult = true;

                // Every run is submitted, including failed ones, together with the code, the
                // displayed output and the execution success flag.
                await _exam.SubmitResultAsync(
                    _classCode, _challengeId, _exam.StudentName,
                    score, passed, Code, Output, res.Success);
            }, "جارٍ التشغيل...");
        }

        private (int score, double ratio) GradeOutput(string actualOutput)
        {
            var expected = SplitLines(_expectedOutput);
            var actual = SplitLines(actualOutput);
            if (expected.Length == 0)
                return actual.Length == 0 ? (MaxScore, 1.0) : (0, 0);

            int matched = 0;
            // Lines are compared by position; extra actual lines are ignored, and missing ones
            // count as mismatches.
            for (int i = 0; i < expected.Length && i < actual.Length; i++)
                if (expected[i] == actual[i]) matched++;

            // The denominator is the expected line count, so with 4 expected lines and 3 matches
            // the ratio is 0.75.
            double ratio = (double)matched / expected.Length;
            // Math.Round defaults to round-half-to-even: with MaxScore 10, a ratio of 0.75 gives
            // 7.5, which rounds to 8, while a ratio of 0.25 gives 2.5, which rounds to 2.
            var score = (int)Math.Round(MaxScore * ratio);
            return (score, ratio);
        }

        /// <summary>
        /// Trims the whole text, splits it on newlines, and strips a trailing carriage return and
        /// surrounding spaces from each line, so Windows line endings and indentation do not affect
        /// matching; blank lines inside the text are kept as empty entries.
        /// </summary>
        private static string[] SplitLines(string text) =>
            text.Trim().Split('\n').Select(l => l.TrimEnd('\r').Trim()).ToArray();
    }
}
