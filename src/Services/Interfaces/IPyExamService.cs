/*
 * Contract for classes, challenges and results for teacher, student and admin roles. Role flags,
 * the joined class, the device uid and the last admin-check error are read synchronously, while
 * server work is async. Activation and joining return an (Ok, Message) pair, and most changes
 * answer a bare bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PyStudio.Models;

namespace PyStudio.Services.Interfaces
{
    public interface IPyExamService
    {
        bool IsTeacher { get; }
        string? JoinedClassCode { get; }
        string? JoinedClassName { get; }
        string? StudentName { get; set; }
        string? DeviceUid { get; }
        bool IsAdmin { get; }
        string? LastAdminCheckError { get; }

        Task<bool> CheckAdminAsync();

        Task<(bool Ok, string Message)> ActivateTeacherAsync(string code);
        Task<string?> CreateClassAsync(string name);
        Task<(bool Ok, string Message)> JoinClassAsync(string code, string studentName);
        /// <summary>
        /// GetMyClasses is the only synchronous list query, so callers do not await it.
        /// </summary>
        List<PyExamMyClass> GetMyClasses();

        Task<bool> AddChallengeAsync(string classCode, PyExamChallenge challenge);
        Task<List<PyExamChallenge>> GetChallengesAsync(string classCode);

        Task<Dictionary<string, PyExamResult>> GetMyResultsAsync(string classCode);
        /// <summary>
        /// The score comes with a separate passed flag, plus optional code and last output and the
        /// success flag of the last run.
        /// </summary>
        Task<bool> SubmitResultAsync(string classCode, string challengeId, string name, int score, bool passed, string? code, string? lastOutput, bool lastSuccess);

        Task<List<PyExamStudentReport>> GetClassReportAsync(string classCode);
        Task<bool> RemoveStudentAsync(string classCode, string uid);
        Task<List<PyExamChallengeSubmission>> GetChallengeSubmissionsAsync(string classCode, string challengeId);
        Task<bool> OverrideScoreAsync(string classCode, string challengeId, string uid, int score, bool passed);

        Task<List<PyExamAdminClassSummary>> GetAllClassesAsync();

        Task<bool> DeleteClassAsync(string classCode);
    }
}
