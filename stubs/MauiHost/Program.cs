// Stand-in for the MAUI host on Linux, the start example: sets up the headless platform, points the
// app's outside services at --backend URL, builds the app as MauiProgram joins it, creates its window
// and prints what the app shows: the window title and size, and each Shell tab with the page its
// template makes. Nothing is drawn.
using MauiHost;
using Microsoft.Maui.Controls;
using PyStudio;

var backend = args.SkipWhile(a => a != "--backend").Skip(1).FirstOrDefault()?.TrimEnd('/');
HeadlessPlatform.Init(Path.Combine(Path.GetTempPath(), "pystudio-host"));
if (backend is not null) HeadlessPlatform.PointAt(backend);

var window = HeadlessPlatform.CreateWindow(MauiProgram.CreateMauiApp());
Console.WriteLine($"Window: {window.Title} (minimum {window.MinimumWidth}x{window.MinimumHeight})");
foreach (var tab in ((Shell)window.Page!).Items.SelectMany(i => i.Items).SelectMany(s => s.Items))
{
    var page = (Page)tab.ContentTemplate.CreateContent();
    Console.WriteLine($"Tab {tab.Title}: route {tab.Route}, page {page.GetType().FullName}");
}
