// 宿主 SDK 的替身（stand-in for the host's GC.ModelSdk）：只含 ScaleCalculatorFactory 用到的成员。

namespace GC.ModelSdk;

/// <summary>模型工厂：宿主先核对 ApiVersion，再 Create。</summary>
public interface IModelFactory
{
    int ApiVersion { get; }
    IModelRuntime Create();
}

/// <summary>模型运行时：Prepare 载入数据，CreateView 交出界面，Dispose 释放。</summary>
public interface IModelRuntime : System.IDisposable
{
    void Prepare(IModelContext context);
    Avalonia.Controls.Control CreateView(IModelContext context);
}

/// <summary>宿主交给模型的上下文：数据目录、语言、进度与日志。</summary>
public interface IModelContext
{
    string DataDirectory { get; }
    string Language { get; }
    void ReportProgress(double progress, string message);
    void Log(string message);
}
