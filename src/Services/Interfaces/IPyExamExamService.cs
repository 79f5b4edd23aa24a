using System.Collections.Generic;
using System.Threading.Tasks;
using PyStudio.Models;

namespace PyStudio.Services.Interfaces;

/// <summary>
/// Teacher-side operations for exams, seasons, the question bank and revisions; most failures come
/// back as false, null or empty lists rather than exceptions, but a failed read of the exams, the
/// graded results or a season's rounds throws rather than answering a partial list.
/// </summary>
public interface IPyExamExamService
{
    string? BaseWebUrl { get; set; }

    /// <summary>
    /// Returns the new exam id, or null if creation failed.
    /// </summary>
    Task<string?> CreateExamAsync(string title, string scope, int passMark, int durationMinutes,
        List<PyExamQuestionDraft> questions);
    /// <summary>
    /// Start and end are UTC and either may be null; the duration still applies inside whatever
    /// window is set.
    /// </summary>
    Task<bool> SetWindowAsync(string examId, DateTime? startAtUtc, DateTime? endAtUtc, int durationMinutes);
    Task<bool> SetActiveAsync(string examId, bool active);
    Task<bool> SetReviewOpenAsync(string examId, bool open);
    Task<List<PyExamExamSummary>> GetExamsAsync();
    Task<bool> DeleteExamAsync(string examId);
    Task<bool> DeleteSeasonAsync(string seasonId);
    /// <summary>
    /// Links are issued per exam for the given scope, one entry per student.
    /// </summary>
    Task<List<PyExamStudentLink>> GenerateStudentLinksAsync(string examId, string scope);
    Task<List<PyExamExamResultRow>> GetExamResultsGradedAsync(string examId);
    Task<string?> CreateSeasonAsync(string title);
    Task<List<PyExamSeasonSummary>> GetSeasonsAsync();
    Task<bool> AddRoundAsync(string seasonId, string examId, string title);
    Task<List<PyExamSeasonRound>> GetSeasonRoundsAsync(string seasonId);
    /// <summary>
    /// Takes a season id and an exam id, so the exam must already be added as a round of that
    /// season.
    /// </summary>
    Task<bool> FinalizeRoundAsync(string seasonId, string examId);
    Task<List<PyExamSeasonStanding>> GetSeasonStandingsAsync(string seasonId);

    // ── Question bank ──
    Task<bool> AddBankQuestionAsync(PyExamBankQuestion q);
    Task<List<PyExamBankQuestion>> GetBankQuestionsAsync();
    Task<bool> DeleteBankQuestionAsync(string questionId);
    /// <summary>
    /// Added is the count of imported questions; Reason carries the explanation when the count is
    /// zero or the import falls short.
    /// </summary>
    Task<(int Added, string Reason)> ImportSeedQuestionsAsync();
    /// <summary>
    /// Same result contract as CreateExamAsync, but questions come from the bank rather than
    /// drafts.
    /// </summary>
    Task<string?> CreateExamFromBankAsync(string title, string scope, int passMark, int durationMinutes,
        List<PyExamBankQuestion> questions);

    // ── Revision exams ──
    Task<string?> CreateRevisionAsync(string title, List<PyExamBankQuestion> questions);
    Task<List<PyExamRevisionSummary>> GetRevisionsAsync();
    Task<List<PyExamBankQuestion>> GetRevisionQuestionsAsync(string revisionId);
    Task<bool> DeleteRevisionAsync(string revisionId);

    /// <summary>
    /// Student-side calls follow; these act for the signed-in user rather than taking a uid.
    /// </summary>
    Task<List<PyExamMyExamEntry>> GetMyExamsAsync();

    /// <summary>
    /// Score and Total come back with the rows so the caller can show "score of total"; Total is
    /// the number of reviewed rows.
    /// </summary>
    Task<(List<PyExamReviewRow> Rows, int Score, int Total)> GetMyExamReviewAsync(string examId);
}
