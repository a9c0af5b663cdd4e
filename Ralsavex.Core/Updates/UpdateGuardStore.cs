/*
 * Persists UpdateGuardState as indented JSON at a single path. Update is the read-modify-write
 * entry point: it loads, applies a pure change, and saves only when the result differs by value.
 * The lock serializes only the callers that share the same instance.
 */
using Ralsavex.Core.Diagnostics;
using System.Text.Json;

namespace Ralsavex.Core.Updates;

/// <summary>
/// Хранение состояния защиты обновления в небольшом JSON-файле; чтение и запись идут под одним замком.
/// </summary>
public sealed class UpdateGuardStore(string path)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path = path;
    private readonly object _gate = new();

    public string Path => _path;

    public UpdateGuardState Load()
    {
        lock (_gate)
        {
            return LoadCore();
        }
    }

    /// <summary>Читает состояние, применяет изменение и записывает результат, если он отличается.</summary>
    public UpdateGuardState Update(Func<UpdateGuardState, UpdateGuardState> change)
    {
        lock (_gate)
        {
            var before = LoadCore();
            var after = change(before);
            if (!Equals(before, after))
            {
                Save(after);
            }
            return after;
        }
    }

    private UpdateGuardState LoadCore()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new UpdateGuardState();
            }
            // A missing file, a JSON null, and any read or parse error all yield a fresh default
            // state, so loading returns a default instead of throwing.
            return JsonSerializer.Deserialize<UpdateGuardState>(File.ReadAllText(_path), Json) ?? new UpdateGuardState();
        }
        catch (Exception)
        {
            return new UpdateGuardState();
        }
    }

    private void Save(UpdateGuardState state)
    {
        var directory = System.IO.Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // Writes to a .tmp sibling and then moves it over the target with overwrite, so the target
        // is replaced in one step rather than rewritten in place.
        var temp = _path + ".tmp";
        DurableFile.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
        File.Move(temp, _path, true);
    }
}
