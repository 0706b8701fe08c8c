/*
 * Accepts a password of 8–128 characters that contains at least one ASCII letter and one ASCII
 * digit.
 */
namespace FlightDeck;

internal static class ConsumerPassword
{
    internal const string Requirements = "8–128 位，含英文字母和数字";

    internal static bool IsValid(string password) =>
        password.Length is >= 8 and <= 128
        && password.Any(char.IsAsciiLetter)
        && password.Any(char.IsAsciiDigit);
}
