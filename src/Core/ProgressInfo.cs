using System.Diagnostics;

namespace BrideNex.Core;

/// <summary>Строка состояния и доля выполненного: 0..1, отрицательное — неопределённый ход.</summary>
public class ProgressInfo
{
    public string Text { get; set; } = "";
    public double Value { get; set; }
}

/// <summary>
/// Отчёты из параллельных задач — не чаще раза в 200 мс (первый проходит всегда);
/// ProgressInfo строится только для тех, что пройдут.
/// </summary>
public class ThrottledProgress
{
    private const long IntervalMs = 200;

    private readonly IProgress<ProgressInfo>? _inner;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _lastMs = -IntervalMs;

    public ThrottledProgress(IProgress<ProgressInfo>? inner) => _inner = inner;

    public void Report(Func<ProgressInfo> build)
    {
        if (_inner is null) return;
        long now = _clock.ElapsedMilliseconds;
        long last = Interlocked.Read(ref _lastMs);
        if (now - last < IntervalMs || Interlocked.CompareExchange(ref _lastMs, now, last) != last) return;
        _inner.Report(build());
    }
}
