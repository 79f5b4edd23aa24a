/*
 * Finds an executable in an "app" folder beside this process and starts it through the shell. If
 * the file is missing or starting it throws, it shows an error box and returns 1; otherwise it
 * returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

// Bootstrap shim: starts the current app exe from the "app" folder next to it.
class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

    static int Main(string[] args)
    {
        // The path comes from the running executable's folder, not the working directory, so
        // launching from elsewhere still finds it.
        string target = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "app", "PyStudio.exe");
        if (!File.Exists(target))
        {
            // 0x10 is MB_ICONERROR, which shows an error icon and only an OK button.
            MessageBox(IntPtr.Zero, "لم يتم العثور على ملفات التطبيق:\n" + target + "\n\nأعد تثبيت 4My Code.", "4My Code", 0x10);
            return 1;
        }
        try
        {
            // The shim does not wait for the started process; it returns 0 as soon as the start
            // succeeds.
            Process.Start(new ProcessStartInfo(target)
            {
                WorkingDirectory = Path.GetDirectoryName(target)!,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox(IntPtr.Zero, "تعذّر تشغيل 4My Code:\n" + ex.Message, "4My Code", 0x10);
            return 1;
        }
        return 0;
    }
}
