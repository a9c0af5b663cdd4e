namespace Ralsavex.Core.App;

/// <summary>
/// Форма русского слова после числа.
/// </summary>
public static class RussianPlural
{
    /// <summary>
    /// Через остаток: 11–14 всегда many (11 логгеров, 21 логгер, 22 логгера),
    /// дальше 1/2-4/остальное.
    /// </summary>
    public static string Choose(long n, string one, string few, string many)
    {
        // Negative counts take the same form as positive ones; -21 gives "one".
        var abs = n < 0 ? -n : n;
        long modTen = abs % 10, modHundred = abs % 100;
        // Checked before the last digit: 111 gives "many", whereas 101 gives "one".
        if (modHundred is >= 11 and <= 14) return many;
        if (modTen == 1) return one;
        return modTen is 2 or 3 or 4 ? few : many;
    }

    /// <summary>«5 логгеров».</summary>
    public static string Format(long n, string one, string few, string many) =>
        $"{n} {Choose(n, one, few, many)}";
}
