using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BrideNex.Core;

public enum RegisterOutcome { Success, Taken, Forbidden, Timeout, Failed }

/// <summary>
/// Аккаунт игрока на сервере PM5. В игре вводится «логин-пароль», поэтому в логине нет
/// дефиса и пробелов. Пароль хранится на компьютере, зашифрованный DPAPI текущего пользователя.
/// </summary>
public static class ServerAccount
{
    private static readonly Regex LoginRx = new(@"^[A-Za-z0-9_]+$", RegexOptions.Compiled);

    /// <summary>null — логин годится, иначе причина.</summary>
    public static string? ValidateLogin(string login)
    {
        if (string.IsNullOrEmpty(login)) return "Введите логин.";
        return LoginRx.IsMatch(login) ? null : "Логин — только латинские буквы, цифры и «_», без дефиса и пробелов.";
    }

    /// <summary>null — пароль годится, иначе причина.</summary>
    public static string? ValidatePassword(string password)
    {
        if (string.IsNullOrEmpty(password)) return "Введите пароль.";
        return password.Any(char.IsWhiteSpace) ? "Пароль — без пробелов." : null;
    }

    /// <summary>Строка для поля PASSWORD в игре: ivan и 12345 → ivan-12345.</summary>
    public static string GamePassword(string login, string password) => login + "-" + password;

    public static string NormalizeSerial(string serial) => serial.Trim().ToUpperInvariant();

    public static string Protect(string password) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    /// <summary>Сохранённый пароль; null — его нет или расшифровать не удалось.</summary>
    public static string? Unprotect(string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return null;
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(secret), null, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }

    /// <summary>Отправляет форму регистрации. Нет связи — исключение.</summary>
    public static async Task<RegisterOutcome> RegisterAsync(HttpClient http, string url, string serial,
                                                            string login, string password, CancellationToken ct)
    {
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["login"] = login,
            ["password"] = password,
            ["serial"] = NormalizeSerial(serial),
        });
        try
        {
            using var resp = await http.PostAsync(url, form, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return RegisterOutcome.Success;
            return resp.StatusCode switch
            {
                HttpStatusCode.Conflict => RegisterOutcome.Taken,
                HttpStatusCode.Forbidden => RegisterOutcome.Forbidden,
                HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => RegisterOutcome.Timeout,
                _ => RegisterOutcome.Failed,
            };
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return RegisterOutcome.Timeout;      // истёк таймаут самого HttpClient
        }
    }
}
