namespace BrideNex.Core;

/// <summary>Обновление прошло не полностью: какие файлы не удались и какие заблокировал антивирус.</summary>
public class UpdateFailedException : Exception
{
    /// <summary>«путь: причина» для каждого неудавшегося файла.</summary>
    public List<string> Failures { get; }
    public List<string> AntivirusBlocked { get; }

    public UpdateFailedException(List<string> failures, List<string> antivirusBlocked)
        : base($"Не удалось обновить файлов: {failures.Count}")
    {
        Failures = failures;
        AntivirusBlocked = antivirusBlocked;
    }
}
