/*
 * Turns a start-up exception into text for the failure dialog. Describe passes the exception to
 * Reason, which first peels wrapper exceptions with Unwrap and then picks a sentence by the inner
 * type. It then adds the log-folder hint from LogHint. DescribeUnexpectedStop uses the same hint
 * after a fixed sentence.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Ralsavex.Core.App;

// Текст окна об ошибке запуска: что случилось и где искать журнал.
public static class StartupFailureText
{
    public const string Title = "Ralsavex не запустился";

    public const string StoppedTitle = "Ralsavex остановился";

    public static string Describe(Exception ex, string logDirectory) =>
        Reason(ex) + "\n\n" + LogHint(logDirectory);

    public static string DescribeUnexpectedStop(string logDirectory) =>
        "Ralsavex остановился из-за внутренней ошибки. Запустите его снова из меню «Пуск»." + "\n\n" + LogHint(logDirectory);

    internal static string LogHint(string logDirectory)
    {
  
        // The folder path goes on its own line between the two sentences and is printed as given,
        // without checking that it exists.
        return "Подробности — в журнале (файлы debug*.log) в папке:"
            + "\n"
            + logDirectory
            + "\n" +
        "Если ошибка повторяется, отправьте эти файлы в поддержку.";
    }

    internal static string Reason(Exception ex)
    {
        // The unwrapped cause is what gets classified, so a SqliteException thrown inside a static
        // constructor still gets the database text and not a generic one.
        var cause = Unwrap(ex);
        // Three SQLite codes have their own texts, and any other SqliteException gets the general
        // database sentence. A type with no arm reaches the last one, which shows only the class
        // name, for example "Внутренняя ошибка (NullReferenceException).".
        return cause switch
        {
            SqliteException { SqliteErrorCode: 5 } =>
                "База данных Ralsavex занята другой программой — антивирусом или ещё одним Ralsavex. Подождите минуту и запустите Ralsavex снова.",
            SqliteException { SqliteErrorCode: 8 } =>
                "База данных Ralsavex доступна только для чтения. Проверьте права на папку данных Ralsavex.",
            SqliteException { SqliteErrorCode: 14 } =>
                "Не удалось открыть базу данных Ralsavex. Проверьте, что папка данных Ralsavex доступна и диск не переполнен.",
            SqliteException =>
                "База данных Ralsavex повреждена или недоступна.",
            UnauthorizedAccessException =>
                "Нет доступа к папке данных Ralsavex. Проверьте права на папку или обратитесь к администратору.",
            DllNotFoundException =>
                "В этой версии Windows нет компонентов мультимедиа, без которых Ralsavex не записывает звук. В выпусках Windows N установите «Пакет компонентов мультимедиа» (Media Feature Pack): Параметры → Приложения → Дополнительные компоненты.",
            IOException =>
                "Ralsavex не смог прочитать или записать свои файлы: диск переполнен, занят или недоступен.",
            _ => "Внутренняя ошибка (" + cause.GetType().Name + ").",
        };
    }

    // Снимает обёртки AggregateException с одной ошибкой, TargetInvocationException и
    // TypeInitializationException, не глубже десяти уровней.
    internal static Exception Unwrap(Exception ex)
    {
        var current = ex;
        for (var depth = 0; depth < 10; depth++)
        {
            // An AggregateException with two or more inner errors matches no arm. It is returned
            // as is and ends up in Reason's catch-all text.
            var inner = current switch
            {
                AggregateException { InnerExceptions: { Count: 1 } many }
                    => many[0],
                System.Reflection.TargetInvocationException walk when walk.InnerException is not null
                    => walk.InnerException,
                TypeInitializationException walk when walk.InnerException is not null
                    => walk.InnerException,
                _ => null,
            };
            if (inner is null)
            {
                // Example: a TargetInvocationException wraps a TypeInitializationException, which
                // wraps an IOException. That is two peels, and the IOException is returned on the
                // third pass.
                return current;
            }

            current = inner;
        }

        // This is reached only after ten peels in a row. The exception reached then is returned
        // even if it still wraps another.
        return current;
    }
}
