/*
 * Tests FileService on real temp files, with HeadlessPlatform.PickedFile choosing what the picker
 * returns, and tests that ThemeService keeps and announces the theme choice.
 */
using MauiHost;
using PyStudio.Models;
using PyStudio.Services;

namespace PyStudio.Tests;

public class FileAndThemeTests
{
    public FileAndThemeTests() => _ = TestHost.Backend;

    [Fact]
    public async Task OpenSaveSaveAsAndRecentFiles()
    {
        var files = new FileService();
        HeadlessPlatform.PickedFile = null;
        // With nothing picked, opening gives null.
        Assert.Null(await files.OpenFileAsync());

        var picked = Path.Combine(Directory.CreateTempSubdirectory().FullName, "hello.py");
        await File.WriteAllTextAsync(picked, "print('مرحبا')");
        HeadlessPlatform.PickedFile = picked;
        var opened = await files.OpenFileAsync();
        Assert.Equal(("hello.py", picked, "print('مرحبا')", false), (opened!.FileName, opened.FilePath, opened.Content, opened.IsModified));

        opened.Content = "print(1)";
        opened.IsModified = true;
        Assert.True(await files.SaveFileAsync(opened));
        Assert.Equal("print(1)", await File.ReadAllTextAsync(picked));
        // A successful save clears IsModified.
        Assert.False(opened.IsModified);

        // Save As never overwrites: a taken name gets the next number.
        var name = $"doc{Guid.NewGuid():N}.py";
        var first = new CodeFile { FileName = name, Content = "a" };
        var second = new CodeFile { FileName = name, Content = "b" };
        Assert.True(await files.SaveFileAsAsync(first));
        Assert.True(await files.SaveFileAsAsync(second));
        // The second Save As with a taken name gets the suffix _1, and the first file keeps its
        // content.
        Assert.Equal(Path.GetFileNameWithoutExtension(name) + "_1.py", Path.GetFileName(second.FilePath));
        Assert.Equal("a", await File.ReadAllTextAsync(first.FilePath));

        // A path without a file goes through Save As.
        var untitled = new CodeFile { FileName = name, Content = "c" };
        // A CodeFile with no FilePath is saved through Save As, taking the next number, _2.
        Assert.True(await files.SaveFileAsync(untitled));
        Assert.Equal(Path.GetFileNameWithoutExtension(name) + "_2.py", Path.GetFileName(untitled.FilePath));

        var recent = await files.GetRecentFilesAsync();
        // Recent files list the newest first.
        Assert.Equal(new[] { untitled.FilePath, second.FilePath, first.FilePath, picked }, recent.Take(4));
    }

    [Fact]
    public void ThemeChoiceIsKeptAndAnnounced()
    {
        var theme = new ThemeService();
        // The theme is set before subscribing, so only the toggle is announced.
        theme.SetTheme(true);
        var announced = new List<bool>();
        theme.ThemeChanged += announced.Add;

        theme.ToggleTheme();
        Assert.False(theme.IsDarkMode);
        Assert.Equal(new[] { false }, announced);
        // A new ThemeService reads the stored choice, which is light after the toggle.
        Assert.False(new ThemeService().IsDarkMode);
    }
}
