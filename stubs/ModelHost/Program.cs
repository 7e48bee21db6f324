// 宿主程序的替身（stand-in for the host program）：建工厂 → Create → Prepare → CreateView，把界面放进窗口。
// 用法：ModelHost [语言，默认 zh-CN] [数据目录，默认当前目录]

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using GC.ModelSdk;
using QuabeTec.ScaleCalculator;

// Starts an Avalonia desktop app that builds a ScaleCalculatorFactory, rejects any ApiVersion
// other than 1, then calls Create, Prepare and CreateView, and disposes the runtime when the
// window closes.
AppBuilder.Configure<HostApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

sealed class HostApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
        var args = desktop.Args ?? Array.Empty<string>();
        var context = new ConsoleContext(args.Length > 0 ? args[0] : "zh-CN",
            args.Length > 1 ? args[1] : Environment.CurrentDirectory);

        IModelFactory factory = new ScaleCalculatorFactory();
        if (factory.ApiVersion != 1)
            throw new NotSupportedException($"ApiVersion {factory.ApiVersion} is not supported");
        var runtime = factory.Create();
        runtime.Prepare(context);
        var window = new Window { Title = "Scale Calculator", Width = 1400, Height = 900, Content = runtime.CreateView(context) };
        window.Closed += (_, _) => runtime.Dispose();
        desktop.MainWindow = window;
        base.OnFrameworkInitializationCompleted();
    }
}

sealed class ConsoleContext(string language, string dataDirectory) : IModelContext
{
    public string DataDirectory => dataDirectory;
    public string Language => language;
    public void ReportProgress(double progress, string message) => Console.WriteLine($"[{progress:P0}] {message}");
    public void Log(string message) => Console.WriteLine(message);
}
