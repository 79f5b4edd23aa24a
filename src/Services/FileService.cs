/*
 * Opens and saves Python scripts as CodeFile models, and keeps up to ten recently used paths in
 * secure storage, newest first. OpenFileAsync shows the picker, reads the chosen file through
 * ReadFileContentAsync and records its path. SaveFileAsync writes back to the file's own path, or
 * hands a never-saved file to SaveFileAsAsync, which creates a new uniquely named file under the
 * app data "scripts" folder. Both save methods clear IsModified and set LastSaved only after the
 * write succeeds, and report any failure as false rather than throwing.
 */
using PyStudio.Models;
using PyStudio.Services.Interfaces;
using System.Text;
using System.Text.Json;

namespace PyStudio.Services;

public class FileService : IFileService
{
    private const string RecentFilesKey = "recent_files";

    public async Task<CodeFile?> OpenFileAsync()
    {
        var customTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.Android, new[] { "text/x-python", "text/plain", "*/*" } },
            { DevicePlatform.WinUI, new[] { ".py", ".pyw", ".txt" } },
        });

        var result = await FilePicker.PickAsync(new PickOptions
        {
            PickerTitle = "Open Python File",
            FileTypes = customTypes
        });

        // A null result means the picker was dismissed, so nothing is read or recorded.
        if (result == null) return null;

        var content = await ReadFileContentAsync(result);

        var file = new CodeFile
        {
            FileName = result.FileName,
            FilePath = result.FullPath,
            Content = content,
            IsModified = false,
            LastSaved = DateTime.Now
        };

        // The path is recorded only after a successful read, because a read failure throws out of
        // this method before this line.
        await AddToRecentAsync(result.FullPath);
        return file;
    }

    /// <summary>
    /// Reads through the picker's stream first and falls back to reading FullPath from disk; the
    /// first read that yields non-empty content is returned.
    /// </summary>
    private static async Task<string> ReadFileContentAsync(FileResult result)
    {
        Exception? error = null;
        try
        {
            using var stream = await result.OpenReadAsync();
            if (stream != null)
            {
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                // An empty stream is not returned as is; control falls through to the path read.
                if (ms.Length > 0)
                {
                    ms.Position = 0;
                    // Byte-order-mark detection takes precedence over UTF-8 when the file starts
                    // with a UTF-16 or UTF-32 mark.
                    using var reader = new StreamReader(ms, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                    return await reader.ReadToEndAsync();
                }
            }
        }
        catch (Exception ex) { error = ex; }

        // When neither read gives the content, the failure is thrown, so an unreadable file is not
        // opened as blank.
        try
        {
            var path = result.FullPath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                return await File.ReadAllTextAsync(path, Encoding.UTF8);
            }
        }
        catch (Exception ex) { error = ex; }

        // When both reads throw, the path read's exception replaces the stream's. An empty string
        // comes back only when nothing threw, for example with a zero-byte file.
        if (error is not null) throw error;
        return string.Empty;
    }

    public async Task<bool> SaveFileAsync(CodeFile file)
    {
        try
        {
            if (string.IsNullOrEmpty(file.FilePath))
                return await SaveFileAsAsync(file);

            await File.WriteAllTextAsync(file.FilePath, file.Content);
            file.IsModified = false;
            file.LastSaved = DateTime.Now;
            return true;
        }
        catch { return false; }
    }

    public async Task<bool> SaveFileAsAsync(CodeFile file)
    {
        try
        {
            // Save to app data directory
            var dir = Path.Combine(FileSystem.AppDataDirectory, "scripts");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, file.FileName);

            // Ensure unique filename
            int i = 1;
            var name = Path.GetFileNameWithoutExtension(file.FileName);
            var ext = Path.GetExtension(file.FileName);
            // For example, if "main.py" exists, the loop tries "main_1.py", then "main_2.py", and
            // so on until a name is free, so an existing file is never overwritten.
            while (File.Exists(path))
                path = Path.Combine(dir, $"{name}_{i++}{ext}");

            await File.WriteAllTextAsync(path, file.Content);
            // Later SaveFileAsync calls write to this new path instead of asking again.
            file.FilePath = path;
            file.IsModified = false;
            file.LastSaved = DateTime.Now;
            await AddToRecentAsync(path);
            return true;
        }
        catch { return false; }
    }

    public async Task<List<string>> GetRecentFilesAsync()
    {
        try
        {
            var json = await SecureStorage.GetAsync(RecentFilesKey);
            return string.IsNullOrEmpty(json)
                ? new List<string>()
                : JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Moves the path to the front, removing any earlier copy, and cuts the list to ten. Errors are
    /// swallowed so the recent list can never fail an open or save. A missing or unreadable stored
    /// list is read as empty and then overwritten.
    /// </summary>
    private async Task AddToRecentAsync(string path)
    {
        try
        {
            var recent = await GetRecentFilesAsync();
            recent.Remove(path);
            recent.Insert(0, path);
            if (recent.Count > 10) recent.RemoveRange(10, recent.Count - 10);
            await SecureStorage.SetAsync(RecentFilesKey, JsonSerializer.Serialize(recent));
        }
        catch { }
    }
}
