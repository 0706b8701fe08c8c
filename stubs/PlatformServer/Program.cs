// STAND-IN: not the maker's platform. The platform is the maker's sign-in and licence service and
// is not rebuilt here. This small server answers only the calls the client makes before a session
// exists, so the program's startup check, registration and recovery can be tried against this
// machine:
//   GET  /api/v1/platform        its own signing key, generated at start; the client's pinned-key
//                                check refuses it, so the startup check fails closed.
//   POST /api/v1/auth/register   creates an account in memory and returns a recovery key.
//   POST /api/v1/auth/recover    sets a new password with the recovery key and returns a new key.
//   POST /api/v1/auth/login      always refused: the run grant is a licence and this stand-in
//   POST /api/v1/auth/refresh    never grants one, so no session becomes Ready through it.
// Run: see README.md ("Stand-ins").
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

using var signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var ownKey = Convert.ToBase64String(signing.ExportSubjectPublicKeyInfo());
var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);

static IResult Refuse(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);
static string Hash(string password, byte[] salt) => Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32));
static string NewRecoveryKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
static bool ValidPassword(string? password) => password is { Length: >= 8 and <= 128 } && password.Any(char.IsAsciiLetter) && password.Any(char.IsAsciiDigit);

app.MapGet("/api/v1/platform", () => Results.Json(new { signingPublicKey = ownKey, minHostVersion = "0.0.0" }));

app.MapPost("/api/v1/auth/register", (RegisterRequest request) =>
{
    var username = request.Username?.Trim() ?? "";
    if (username.Length is < 3 or > 32 || !username.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-'))
        return Refuse(400, "INVALID_USERNAME", "用户名需为 3–32 位英文字母、数字、下划线或连字符。");
    if (string.IsNullOrWhiteSpace(request.Email) || !request.Email.Contains('@'))
        return Refuse(400, "INVALID_EMAIL", "请填写有效的邮箱。");
    if (!ValidPassword(request.Password)) return Refuse(400, "WEAK_PASSWORD", "密码需为 8–128 位，含英文字母和数字。");
    var salt = RandomNumberGenerator.GetBytes(16);
    var recovery = NewRecoveryKey();
    var account = new Account(Guid.NewGuid().ToString("N"), username, request.Email.Trim(), salt, Hash(request.Password!, salt), Hash(recovery, salt));
    if (!accounts.TryAdd(username, account)) return Refuse(409, "USERNAME_TAKEN", "该用户名已被注册。");
    return Results.Json(new { user = new { id = account.Id, username, email = account.Email, role = "user", disabled = false }, recoveryKey = recovery });
});

app.MapPost("/api/v1/auth/recover", (RecoverRequest request) =>
{
    if (!accounts.TryGetValue(request.Username?.Trim() ?? "", out var account) ||
        !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hash(request.RecoveryKey ?? "", account.Salt)), Encoding.ASCII.GetBytes(account.RecoveryHash)))
        return Refuse(400, "INVALID_RECOVERY", "用户名或恢复密钥不正确。");
    if (!ValidPassword(request.NewPassword)) return Refuse(400, "WEAK_PASSWORD", "密码需为 8–128 位，含英文字母和数字。");
    var recovery = NewRecoveryKey();
    accounts[account.Username] = account with { PasswordHash = Hash(request.NewPassword!, account.Salt), RecoveryHash = Hash(recovery, account.Salt) };
    return Results.Json(new { recoveryKey = recovery });
});

app.MapPost("/api/v1/auth/login", () => Refuse(403, "RUN_GRANT_UNAVAILABLE", "此平台替身不签发运行许可，无法登录。"));
app.MapPost("/api/v1/auth/refresh", () => Refuse(403, "RUN_GRANT_UNAVAILABLE", "此平台替身不签发运行许可，无法登录。"));

app.Run();

sealed record Account(string Id, string Username, string Email, byte[] Salt, string PasswordHash, string RecoveryHash);
sealed record RegisterRequest(string? Username, string? Email, string? Password, string? InviteCode, string? ClientVersion);
sealed record RecoverRequest(string? Username, string? RecoveryKey, string? NewPassword);
