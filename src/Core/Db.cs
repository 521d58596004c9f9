/*
 * Keeps the app's settings, its named presets, the batch history and two running totals (bytes
 * saved, pictures done) in one SQLite file, opened once per Db. Every statement is built by Cmd on
 * the single shared connection and runs under _gate, so calls from several threads take turns.
 * Settings and other state are stored as JSON under a key, while the lifetime totals are plain
 * integer text that SQL adds to in place. PresetFiles moves presets to and from a JSON file, going
 * through Db for name checks and saving.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Darkroom.Core;

public sealed class Settings
{
    public string Theme { get; set; } = "system";
    public bool IncludeSubfolders { get; set; } = true;
    public string View { get; set; } = "grid";
    public string Sort { get; set; } = "name";
    public string Recipe { get; set; } = "";
    public string PresetName { get; set; } = "";
    public string Larger { get; set; } = "Ask";  // what to do when the result would be larger (LargerKind)
    public string LastOutputFolder { get; set; } = "";
    public bool PresetEdited { get; set; }

    /// <summary>
    /// Parsing ignores case, and an unknown or empty text falls back to Ask, so a hand-edited value
    /// does not break loading.
    /// </summary>
    public LargerKind LargerKind => Enum.TryParse(Larger, true, out LargerKind l) ? l : LargerKind.Ask;
}

/// <summary>A named recipe stored in the database (an id, a name, a description, a recipe string).</summary>
public sealed class Preset
{
    public long Id;
    public string Name = "";
    public string About = "";
    public string Recipe = "";
    public bool BuiltIn;
    public bool Pinned;
}

public sealed class BatchRow
{
    public long Id;
    public long Ts;
    public string Preset = "";
    public long Pictures;
    public long Done;
    public long Skipped;
    public long BytesBefore;
    public long BytesAfter;
    public string OutputFolder = "";
    public string Recipe = "";
    public double Seconds;

    /// <summary>
    /// Clamped at zero, so a batch whose output grew reports no saving rather than a negative one.
    /// </summary>
    public long Saved => Math.Max(0, BytesBefore - BytesAfter);
}

/// <summary>App state, presets, batch history and lifetime savings in one SQLite file.</summary>
public sealed class Db : IDisposable
{
    private readonly SqliteConnection _c;
    private readonly object _gate = new();

    public Db()
    {
        // The data folder has to exist before SQLite can create the file inside it.
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL with NORMAL sync favours speed over a little durability. The busy timeout makes a
        // locked database wait up to five seconds before a command fails.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        Exec("""
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS presets (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE COLLATE NOCASE, about TEXT NOT NULL DEFAULT '',
                recipe TEXT NOT NULL, builtin INTEGER NOT NULL DEFAULT 0, pinned INTEGER NOT NULL DEFAULT 0, sort INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS batches (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, preset TEXT NOT NULL, pictures INTEGER NOT NULL, done INTEGER NOT NULL,
                skipped INTEGER NOT NULL, bytes_before INTEGER NOT NULL, bytes_after INTEGER NOT NULL, out_folder TEXT NOT NULL, recipe TEXT NOT NULL, seconds REAL NOT NULL);
            """);
        // The starter presets are written only once, and the flag stays in state afterwards.
        // Presets the user deletes or renames are therefore not brought back on the next start.
        if (GetState<string>("presets-seeded") is null)
        {
            int sort = 0;
            foreach ((string name, string about, Recipe r) in StarterPresets.All()) SavePreset(name, r.Save(), about, builtIn: true, sort: sort++);
            SetState("presets-seeded", "1");
        }
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Builds a command on the shared connection but neither runs it nor locks. Each caller holds
    /// _gate for as long as it uses the command.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string Name, object? Value)[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        // A null value is bound as DBNull so that it reaches SQLite as NULL.
        foreach ((string name, object? value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private void Exec(string sql, params (string Name, object? Value)[] args) { lock (_gate) { using var cmd = Cmd(sql, args); cmd.ExecuteNonQuery(); } }

    /// <summary>
    /// An upsert. The value is JSON-serialized, so a string is stored with its quotes and a class
    /// is stored as an object.
    /// </summary>
    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    /// <summary>The stored value, or null if missing or unreadable.</summary>
    public T? GetState<T>(string key) where T : class
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            // A missing key gives no string and returns null. JSON that no longer fits T also
            // returns null, so a changed Settings class falls back to defaults in LoadSettings.
            if (cmd.ExecuteScalar() is not string json) return null;
            try { return JsonSerializer.Deserialize<T>(json); }
            catch { return null; }
        }
    }

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    public List<Preset> Presets()
    {
        var list = new List<Preset>();
        lock (_gate)
        {
            // Built-in presets come first, then the rest by sort number, then by name ignoring
            // case.
            using var cmd = Cmd("SELECT id, name, about, recipe, builtin, pinned FROM presets ORDER BY builtin DESC, sort, name COLLATE NOCASE");
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(new Preset { Id = reader.GetInt64(0), Name = reader.GetString(1), About = reader.GetString(2), Recipe = reader.GetString(3), BuiltIn = reader.GetInt64(4) != 0, Pinned = reader.GetInt64(5) != 0 });
        }
        return list;
    }

    /// <summary>
    /// Reads the whole list and matches the trimmed name ignoring case, the same way the NOCASE
    /// unique column compares names.
    /// </summary>
    public Preset? Preset(string name) =>
        Presets().FirstOrDefault(p => p.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Adding a preset under an existing name replaces it (when about is null the stored about is kept).</summary>
    public void SavePreset(string name, string recipe, string? about = null, bool builtIn = false, int sort = 1000) =>
        Exec("""
            INSERT INTO presets (name, about, recipe, builtin, sort) VALUES (@n, @a, @r, @b, @s)
            ON CONFLICT(name) DO UPDATE SET recipe = excluded.recipe, about = CASE WHEN @keep = 1 THEN about ELSE excluded.about END
            """, ("@n", name.Trim()), ("@a", about ?? ""), ("@r", recipe), ("@b", builtIn ? 1 : 0), ("@s", sort), ("@keep", about is null ? 1 : 0));

    public void PinPreset(long id, bool pinned) => Exec("UPDATE presets SET pinned = @p WHERE id = @i", ("@p", pinned ? 1 : 0), ("@i", id));
    /// <summary>
    /// The name is trimmed first. A name that another row already has, in any letter case, breaks
    /// the UNIQUE constraint and the update fails.
    /// </summary>
    public void RenamePreset(long id, string name) => Exec("UPDATE presets SET name = @n WHERE id = @i", ("@n", name.Trim()), ("@i", id));
    public void DeletePreset(long id) => Exec("DELETE FROM presets WHERE id = @i", ("@i", id));

    public long AddBatch(BatchReport report, Recipe recipe)
    {
        lock (_gate)
        {
            // The row's done column counts Done plus Kept, and its skipped column counts Skipped
            // plus Failed. The trailing SELECT makes ExecuteScalar return the id SQLite has just
            // assigned.
            using var cmd = Cmd("""
                INSERT INTO batches (ts, preset, pictures, done, skipped, bytes_before, bytes_after, out_folder, recipe, seconds)
                VALUES (@ts, @p, @n, @d, @s, @b, @a, @o, @r, @sec); SELECT last_insert_rowid();
                """, ("@ts", Fmt.Now), ("@p", report.PresetName), ("@n", report.Results.Count), ("@d", report.Done + report.Kept),
                ("@s", report.Skipped + report.Failed), ("@b", report.Before), ("@a", report.After), ("@o", report.OutputFolder), ("@r", recipe.Save()), ("@sec", report.Took.TotalSeconds));
            long id = (long)cmd.ExecuteScalar()!;
            // A batch that made its files bigger adds nothing, instead of lowering the lifetime
            // total.
            long saved = Math.Max(0, report.Saved);
            // The total is kept as integer text. The first batch inserts it; later ones cast it,
            // add and cast back inside SQLite, so the sum never passes through C#.
            using (var adds = Cmd("INSERT INTO state (key, value) VALUES ('lifetime-saved', @v) ON CONFLICT(key) DO UPDATE SET value = CAST(CAST(value AS INTEGER) + @v AS TEXT)", ("@v", saved.ToString())))
                adds.ExecuteNonQuery();
            // Only pictures counted as Done raise the lifetime picture count; Kept ones do not.
            using (var adds = Cmd("INSERT INTO state (key, value) VALUES ('lifetime-pictures', @v) ON CONFLICT(key) DO UPDATE SET value = CAST(CAST(value AS INTEGER) + @v AS TEXT)", ("@v", report.Done.ToString())))
                adds.ExecuteNonQuery();
            return id;
        }
    }

    /// <summary>Stores a batch's new output size and adjusts the lifetime savings by the difference.</summary>
    public void UpdateBatchSize(long id, long bytesAfterBefore, long bytesAfterNow)
    {
        lock (_gate)
        {
            using (var cmd = Cmd("UPDATE batches SET bytes_after = @a WHERE id = @i", ("@a", bytesAfterNow), ("@i", id)))
                cmd.ExecuteNonQuery();
            // The delta is the old output size minus the new one. If a batch's output goes from
            // 50,000 to 45,000 bytes, 5,000 is added to the saving, while a rise in size subtracts
            // instead. MAX keeps the total from dropping below zero, and no row is created if the
            // total does not exist yet.
            using var delta = Cmd("UPDATE state SET value = CAST(MAX(0, CAST(value AS INTEGER) + @v) AS TEXT) WHERE key = 'lifetime-saved'", ("@v", bytesAfterBefore - bytesAfterNow));
            delta.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Trimming quotes accepts both the plain text written by AddBatch and a JSON string. A missing
    /// or non-numeric value reads as 0.
    /// </summary>
    private long Counter(string key) { lock (_gate) { using var cmd = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key)); return cmd.ExecuteScalar() is string v && long.TryParse(v.Trim('"'), out long n) ? n : 0; } }
    public long LifetimeSaved => Counter("lifetime-saved");
    public long LifetimePictures => Counter("lifetime-pictures");

    public List<BatchRow> Batches(int limit = 500)
    {
        var list = new List<BatchRow>();
        lock (_gate)
        {
            using var cmd = Cmd("SELECT id, ts, preset, pictures, done, skipped, bytes_before, bytes_after, out_folder, recipe, seconds FROM batches ORDER BY id DESC LIMIT @l", ("@l", limit));
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(new BatchRow { Id = reader.GetInt64(0), Ts = reader.GetInt64(1), Preset = reader.GetString(2), Pictures = reader.GetInt64(3), Done = reader.GetInt64(4), Skipped = reader.GetInt64(5), BytesBefore = reader.GetInt64(6), BytesAfter = reader.GetInt64(7), OutputFolder = reader.GetString(8), Recipe = reader.GetString(9), Seconds = reader.GetDouble(10) });
        }
        return list;
    }

    public void DeleteBatch(long id) => Exec("DELETE FROM batches WHERE id = @i", ("@i", id));

    /// <summary>The folder a previous batch was saved to, if one still exists on disk.</summary>
    public string? LastOutputFolder() => Batches(50).Select(b => b.OutputFolder).FirstOrDefault(f => f.Length > 0 && Directory.Exists(f));
}

/// <summary>Export and import of presets as a JSON file (name, description, settings).</summary>
public static class PresetFiles
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Only App is checked on import; Version is written but not read here.
    /// </summary>
    private sealed class Doc { public string App { get; set; } = "Darkroom"; public int Version { get; set; } = 1; public List<Entry> Presets { get; set; } = new(); }
    private sealed class Entry { public string Name { get; set; } = ""; public string About { get; set; } = ""; public JsonElement Settings { get; set; } }

    public static int Export(IReadOnlyList<Preset> presets, string file)
    {
        // Each recipe is loaded, saved and then parsed, so the file holds it as a nested JSON
        // object rather than an escaped string.
        var doc = new Doc { Presets = presets.Select(p => new Entry { Name = p.Name, About = p.About, Settings = JsonDocument.Parse(Recipe.Load(p.Recipe).Save()).RootElement }).ToList() };
        File.WriteAllText(file, JsonSerializer.Serialize(doc, Json));
        return presets.Count;
    }

    /// <summary>Adds presets, renaming where a name is taken; returns the names that were imported.</summary>
    public static List<string> Import(Db db, string file)
    {
        Doc? doc;
        try { doc = JsonSerializer.Deserialize<Doc>(File.ReadAllText(file)); }
        catch (JsonException) { throw new InvalidDataException("This is not a Darkroom preset file."); }
        if (doc is null || doc.App != "Darkroom") throw new InvalidDataException("This is not a Darkroom preset file.");
        var imported = new List<string>();
        // Entries with blank names are skipped and do not appear in the returned list.
        foreach (Entry e in doc.Presets.Where(e => e.Name.Trim().Length > 0))
        {
            string name = e.Name.Trim();
            // Free names are found by counting up: if Web and Web (2) already exist, the import
            // becomes Web (3). The suffix is always added to the original trimmed name.
            for (int n = 2; db.Preset(name) is not null; n++) name = $"{e.Name.Trim()} ({n})";
            // Loading and saving the recipe normalizes whatever settings the file holds. Imports
            // are never built-in, and because the name is free at this point, SavePreset inserts a
            // new row.
            db.SavePreset(name, Recipe.Load(e.Settings.GetRawText()).Save(), e.About, builtIn: false);
            imported.Add(name);
        }
        return imported;
    }
}
