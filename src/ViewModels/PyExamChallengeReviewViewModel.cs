/*
 * Lets a teacher review one challenge by showing its expected output and every student submission,
 * and lets a score be changed by hand. Load must run first. It stores the class code and challenge
 * id that both the submission fetch and the override call rely on, then starts loading. Each
 * submission's score is written into an editable text field. SaveScore parses that text, checks
 * its range and writes the new score through the service.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PyStudio.Models;
using PyStudio.Services.Interfaces;

namespace PyStudio.ViewModels
{
    /// <summary>مراجعة تدريس: الناتج المتوقع + قائمة إجابات الطلاب + تعديل الدرجة يدوياً.</summary>
    public partial class PyExamChallengeReviewViewModel : BaseViewModel
    {
        private readonly IPyExamService _exam;
        /// <summary>
        /// Empty until Load sets it, so Refresh and SaveScore depend on Load having been called
        /// first.
        /// </summary>
        private string _classCode = "";
        private string _challengeId = "";

        [ObservableProperty] private string _challengeTitle = "";
        [ObservableProperty] private string _expectedOutput = "";
        /// <summary>
        /// Upper bound for manual scores and the pass threshold; stays at 10 until Load copies the
        /// challenge's own value.
        /// </summary>
        [ObservableProperty] private int _maxScore = 10;

        public ObservableCollection<PyExamChallengeSubmission> Submissions { get; } = new();

        public PyExamChallengeReviewViewModel(IPyExamService exam) { _exam = exam; }

        public void Load(string classCode, PyExamChallenge challenge)
        {
            _classCode = classCode;
            _challengeId = challenge.Id;
            ChallengeTitle = challenge.Title;
            ExpectedOutput = challenge.ExpectedOutput;
            MaxScore = challenge.MaxScore;
            Title = challenge.Title;
            RefreshAsync();
        }

        [RelayCommand]
        private Task Refresh() => RefreshAsync();

        private async Task RefreshAsync()
        {
            await RunRefresh(async () =>
            {
                var subs = await _exam.GetChallengeSubmissionsAsync(_classCode, _challengeId);
                Submissions.Clear();
                foreach (var s in subs)
                {
                    // Seeds the editable entry with the stored score so the row shows the current
                    // value before any edit.
                    s.EditScoreText = s.Score.ToString();
                    Submissions.Add(s);
                }
            }, "جارٍ التحميل...");
        }

        [RelayCommand]
        private async Task SaveScore(PyExamChallengeSubmission? sub)
        {
            if (sub == null) return;
            // Accepts whole numbers from 0 to MaxScore inclusive; with MaxScore 10, inputs of
            // "11", "-1" or "7.5" are rejected and nothing is sent.
            if (!int.TryParse(sub.EditScoreText, out var newScore) || newScore < 0 || newScore > MaxScore)
            {
                StatusMessage = "أدخل درجة صحيحة";
                return;
            }
            await RunSafe(async () =>
            {
                // Only a full score counts as passed: with MaxScore 10, a score of 10 passes and 9
                // does not.
                var passed = newScore >= MaxScore;
                if (await _exam.OverrideScoreAsync(_classCode, _challengeId, sub.Uid, newScore, passed))
                {
                    // The local row is updated only after the service confirms, so it keeps
                    // matching the stored result.
                    sub.Score = newScore;
                    sub.Passed = passed;
                }
            }, "جارٍ الحفظ...");
        }
    }
}
