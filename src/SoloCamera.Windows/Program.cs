/*
 * Either runs the test routine named by the first argument, waiting on it synchronously so its
 * exception is rethrown unwrapped, or opens the WPF receiver window, telling it whether --pair or
 * --restore-obs appears anywhere in the arguments.
 */
using System.Windows;

namespace SoloCamera.Windows;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Each QA mode runs to the end and exits; otherwise the receiver window opens.
        var qa = args.FirstOrDefault() switch
        {
            "--self-test" => SelfTest.Run(args[1]),
            "--obs-diagnostics" => ObsDiagnostics.Run(args[1], args[2]),
            "--integration-test" => IntegrationTest.Run(args[1], args[2], args[3]),
            "--qr-test" => QrIntegrationTest.Run(args[1], args[2]),
            "--screen-test" => ScreenLiveTest.Run(args[1], args[2], args.ElementAtOrDefault(3)),
            _ => null
        };
        if (qa is not null) qa.GetAwaiter().GetResult();
        else new Application().Run(new MainWindow(pairOnOpen: args.Contains("--pair"), restoreObs: args.Contains("--restore-obs")));
    }
}
