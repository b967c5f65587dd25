/*
 * Runs the built program under mono as its own process, types commands on its standard input and
 * checks the window lines it prints on standard output. One scripted session runs lazily, the
 * first time a test reads it, and its output is shared by the tests that check it with Shows. The
 * start and close tests run their own short sessions. Test parallelization is off for the
 * assembly, so no two tests run at the same time.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The windows, through the program as a person runs it: a typed session on its standard
/// input, and what the screen shows on its standard output.
/// </summary>
public class SessionTests
{
    /// <summary>
    /// Each line is one command: a command name, a control id and its arguments; the factory also
    /// stores the exit code in sessionExit.
    /// </summary>
    private static readonly Lazy<string> session = new Lazy<string>(() => Run(
        "slide 1007 128\nslide 1012 25\nslide 1026 3\nclick 1003\n" +
        "mouse 1000 513 1 10 10\nmouse 1000 512 1 40 30\nmouse 1000 514 0 40 30\n" +
        "click 1028\nclick 1024\nsize 0 800 400\nclick 2002\nclick 2003\nclose 102\nclick 1028\n", out sessionExit));
    /// <summary>
    /// Set only when session.Value is first read, so a test must read the session before this
    /// field.
    /// </summary>
    private static int sessionExit;

    private static string Run(string input, out int exitCode)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.exe"))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using (Process process = Process.Start(start))
        {
            process.StandardInput.Write(input);
            // Closing standard input gives the program end of input.
            process.StandardInput.Close();
            // Output is read to the end before waiting, so a program that fills the pipe cannot
            // block while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            // Fails the test if the program has not exited within 30 seconds.
            Assert.True(process.WaitForExit(30000));
            exitCode = process.ExitCode;
            return output;
        }
    }

    private static void Shows(params string[] lines)
    {
        foreach (string line in lines)
            Assert.Contains(line, session.Value);
    }

    [Fact]
    public void StartBringsEveryWindowUpAndEndOfInputEndsWithZero()
    {
        // With empty input every window is shown, then destroyed at end of input, and the exit
        // code is 0.
        string output = Run("", out int exitCode);
        Assert.Equal(0, exitCode);
        foreach (string line in new[] { "Program 0: shown", "msctls_statusbar32 1010: shown", "GL 1000: shown", "#32770 101: shown", "#32770 102: shown", "GL 1000: destroyed", "Program 0: destroyed" })
            Assert.Contains(line, output);
    }

    /// <summary>
    /// The colour line prints two decimals, so slider value 128 reads red 0.50.
    /// </summary>
    [Fact]
    public void ColourSliderSetsItsLabel() => Shows("Static 1107: text \"128\"", "red 0.50, green 1.00, blue 1.00");

    [Fact]
    public void TransparencySliderSetsAlpha() => Shows("Static 1112: text \"25\"", "alpha 0.75");

    [Fact]
    public void LevelSliderSetsLevel() => Shows("Static 1126: text \"3\"", "level 3");

    [Fact]
    public void ApplyReportsTheDrawnValuesOnTheFormAndInTheLog() => Shows("Edit 1040: text \"Apply: red 0.50", "ListBox 2001: added \"Apply: red 0.50");

    [Fact]
    public void LeftButtonDragReportsTheSelection() => Shows("Edit 1040: text \"Selection (10, 10) - (40, 30)\"");

    [Fact]
    public void ToggleReportsTheRectangle() => Shows("Edit 1040: text \"Selection rectangle on\"", "Edit 1040: text \"Selection rectangle off\"");

    [Fact]
    public void ResetPutsTheSlidersBack() => Shows("msctls_trackbar32 1007: position 255", "Static 1107: text \"255\"", "Edit 1040: text \"Reset\"");

    /// <summary>
    /// At 800 by 400 the status bar spans the full width and its 20-pixel height sits at the
    /// bottom, at 400 - 20 = 380.
    /// </summary>
    [Fact]
    public void SizesLayOutThePanesAndFitTheStatusBar() => Shows("#32770 101: moved to 550,0 size 450x580", "GL 1000: moved to 0,0 size 565x580", "msctls_statusbar32 1010: moved to 0,380 size 800x20");

    [Fact]
    public void LogWindowClearsHidesAndClosesAlone()
    {
        // Calling Shows first runs the lazy session, which sets sessionExit before it is read.
        Shows("ListBox 2001: cleared", "#32770 102: minimized", "#32770 102: destroyed");
        Assert.Equal(0, sessionExit);
        // A rectangle toggle reported after the log window is destroyed shows that closing it
        // leaves the program running.
        Assert.True(session.Value.IndexOf("#32770 102: destroyed") < session.Value.LastIndexOf("Selection rectangle"));
    }

    [Fact]
    public void CloseEndsTheProgramBeforeFurtherInput()
    {
        // Closing the main window ends the program, so the click after it produces no Apply line.
        string output = Run("close 0\nclick 1003\n", out int exitCode);
        Assert.Equal(0, exitCode);
        Assert.Contains("#32770 101: destroyed", output);
        Assert.DoesNotContain("Apply", output);
    }
}
