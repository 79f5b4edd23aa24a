/*
 * Abstracts opening and saving code files: opening may return null, saves report success as a
 * bool, and recent files come back as strings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PyStudio.Models;

namespace PyStudio.Services.Interfaces
{
    public interface IFileService
    {
        Task<CodeFile?> OpenFileAsync();
        Task<bool> SaveFileAsync(CodeFile file);
        Task<bool> SaveFileAsAsync(CodeFile file);
        Task<List<string>> GetRecentFilesAsync();
    }
}
