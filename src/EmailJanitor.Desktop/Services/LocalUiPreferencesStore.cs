/*
 * Persists UI preferences, namely the last navigation section, row density, per-grid sort state
 * and named sort-and-filter presets, as one indented camelCase JSON document under local
 * application data. LoadAsync and SaveAsync share a single-slot semaphore, so reads and writes on
 * one instance do not overlap. Loading falls back to a default document when the file is missing,
 * malformed or unreadable; saving writes a temporary file and moves it over the store.
 * SortPreferenceState converts between a grid's MultiColumnSortState and this serializable form,
 * and ReviewSortColumns supplies the column keys that saved sort states refer to.
 */
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Stores non-security UI preferences in a local, best-effort JSON document.
/// </summary>
public sealed class LocalUiPreferencesStore
{
    /// <summary>
    /// The same options are used for reading and writing, so names round-trip: DenseReviewRows is
    /// stored as "denseReviewRows", and changing the naming policy would make existing files load
    /// with every value at its default.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _storePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalUiPreferencesStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "ui-preferences.json");
    }

    /// <summary>
    /// Returns the resolved path, including the default built in the constructor when no path was
    /// passed.
    /// </summary>
    public string StorePath => _storePath;

    public async Task<UiPreferencesDocument> LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(UiPreferencesDocument document, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Each save gets a fresh GUID in its temp name, so instances pointing at the same store
        // path do not write into each other's temp files.
        var tempPath = $"{_storePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            // When the path has no directory part, the local application data folder is created
            // instead.
            Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
                ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            await using (var stream = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, document, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The store file changes only after serialization completes and the stream is
            // disposed, so a cancelled or failed save keeps the previous preferences.
            File.Move(tempPath, _storePath, overwrite: true);
        }
        finally
        {
            _gate.Release();
            // A failed or cancelled save leaves no temp file behind; after the move none is left.
            File.Delete(tempPath);
        }
    }

    private async Task<UiPreferencesDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath))
        {
            return UiPreferencesDocument.CreateDefault();
        }

        try
        {
            await using var stream = new FileStream(
                _storePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                4096,
                FileOptions.Asynchronous);
            // Properties absent from the JSON keep their initializer values, so a file written
            // before a property existed still loads.
            var document = await JsonSerializer.DeserializeAsync<UiPreferencesDocument>(
                    stream,
                    SerializerOptions,
                    cancellationToken)
                .ConfigureAwait(false);
            // A file containing the JSON literal null yields the defaults rather than a null
            // document.
            return document ?? UiPreferencesDocument.CreateDefault();
        }
        catch (JsonException)
        {
            // Malformed JSON and I/O failures both yield defaults without touching the file, and
            // the next SaveAsync overwrites it.
            return UiPreferencesDocument.CreateDefault();
        }
        catch (IOException)
        {
            return UiPreferencesDocument.CreateDefault();
        }
    }
}

public sealed class UiPreferencesDocument
{
    public int Version { get; set; } = 1;

    public string? LastNavigationSection { get; set; }

    public bool DenseReviewRows { get; set; }

    /// <summary>
    /// The constructor default has no column and ascending order; only CreateDefault sets the two
    /// review grids to date descending.
    /// </summary>
    public SortPreferenceState OrganizationReviewSort { get; set; } = new();

    public SortPreferenceState BasicCleanReviewSort { get; set; } = new();

    public SortPreferenceState ContentRulesSort { get; set; } = new();

    public SortPreferenceState CustomFoldersSort { get; set; } = new();

    public SortPreferenceState SavedAccountsSort { get; set; } = new();

    public SortPreferenceState MovedHistorySort { get; set; } = new();

    public List<ReviewSortFilterPreset> OrganizationPresets { get; set; } = [];

    public List<ReviewSortFilterPreset> BasicCleanPresets { get; set; } = [];

    public string? ActiveOrganizationPresetName { get; set; }

    public string? ActiveBasicCleanPresetName { get; set; }

    /// <summary>
    /// Used only when there is no usable file; a document read from JSON that omits
    /// OrganizationReviewSort gets the empty constructor default instead of this date-descending
    /// sort.
    /// </summary>
    public static UiPreferencesDocument CreateDefault()
    {
        return new UiPreferencesDocument
        {
            OrganizationReviewSort = new SortPreferenceState
            {
                PrimaryColumnKey = ReviewSortColumns.Date,
                PrimaryAscending = false,
            },
            BasicCleanReviewSort = new SortPreferenceState
            {
                PrimaryColumnKey = ReviewSortColumns.Date,
                PrimaryAscending = false,
            },
        };
    }
}

public sealed class SortPreferenceState
{
    public string? PrimaryColumnKey { get; set; }

    public bool PrimaryAscending { get; set; } = true;

    public string? SecondaryColumnKey { get; set; }

    public bool SecondaryAscending { get; set; } = true;

    /// <summary>
    /// Maps each flag to a direction, true to Ascending and false to Descending, and passes the
    /// keys through unchanged, including null.
    /// </summary>
    public void ApplyTo(Sorting.MultiColumnSortState target)
    {
        ArgumentNullException.ThrowIfNull(target);

        target.Restore(
            PrimaryColumnKey,
            PrimaryAscending ? Sorting.SortDirection.Ascending : Sorting.SortDirection.Descending,
            SecondaryColumnKey,
            SecondaryAscending ? Sorting.SortDirection.Ascending : Sorting.SortDirection.Descending);
    }

    /// <summary>
    /// Any direction other than Descending is stored as true, so a round trip through ApplyTo turns
    /// it into Ascending.
    /// </summary>
    public static SortPreferenceState From(Sorting.MultiColumnSortState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        return new SortPreferenceState
        {
            PrimaryColumnKey = state.PrimaryColumnKey,
            PrimaryAscending = state.PrimaryDirection != Sorting.SortDirection.Descending,
            SecondaryColumnKey = state.SecondaryColumnKey,
            SecondaryAscending = state.SecondaryDirection != Sorting.SortDirection.Descending,
        };
    }
}

public sealed class ReviewSortFilterPreset
{
    /// <summary>
    /// Defaults to an empty string instead of null, so a preset built without a name still
    /// serializes a string.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public SortPreferenceState Sort { get; set; } = new();

    public string? SearchText { get; set; }

    public string? DestinationFilter { get; set; }

    public string? AccountFilter { get; set; }

    public bool DuplicatesOnly { get; set; }

    public bool ChangedSinceLastRunOnly { get; set; }
}

/// <summary>
/// These constant values are what SortPreferenceState persists, so changing one leaves files saved
/// earlier holding the old string.
/// </summary>
public static class ReviewSortColumns
{
    public const string Selected = "Selected";
    public const string From = "From";
    public const string Subject = "Subject";
    public const string Date = "Date";
    public const string Destination = "Destination";
    public const string Category = "Category";
    public const string Account = "Account";
    public const string Folder = "Folder";
    public const string Confidence = "Confidence";
    public const string Name = "Name";
    public const string Pattern = "Pattern";
    public const string Email = "Email";
    public const string Provider = "Provider";

    /// <summary>
    /// In each entry the first argument is the persisted key and the others are display text; here
    /// the Confidence key is labelled "Reason" and Folder "Source folder", so saved sorts hold the
    /// key names, not the labels.
    /// </summary>
    public static IReadOnlyList<Sorting.SortColumnDefinition> OrganizationReview { get; } =
    [
        new(Selected, "Selected", "Sort by selection"),
        new(From, "From", "Sort by sender"),
        new(Subject, "Subject", "Sort by subject"),
        new(Date, "Date", "Sort by received date"),
        new(Destination, "Destination", "Sort by proposed destination"),
        new(Confidence, "Reason", "Sort by classification reason"),
        new(Account, "Account", "Sort by account"),
        new(Folder, "Source folder", "Sort by source folder"),
    ];

    public static IReadOnlyList<Sorting.SortColumnDefinition> BasicCleanReview { get; } =
    [
        new(Selected, "Selected", "Sort by selection"),
        new(From, "From", "Sort by sender"),
        new(Subject, "Subject", "Sort by subject"),
        new(Date, "Date", "Sort by received date"),
        new(Category, "Category", "Sort by junk category"),
    ];

    public static IReadOnlyList<Sorting.SortColumnDefinition> ContentRules { get; } =
    [
        new(Pattern, "Pattern", "Sort by rule pattern"),
        new(Destination, "Destination", "Sort by destination"),
    ];

    public static IReadOnlyList<Sorting.SortColumnDefinition> CustomFolders { get; } =
    [
        new(Name, "Name", "Sort by folder name"),
    ];

    public static IReadOnlyList<Sorting.SortColumnDefinition> SavedAccounts { get; } =
    [
        new(Email, "Email", "Sort by email address"),
        new(Provider, "Provider", "Sort by provider"),
    ];

    /// <summary>
    /// Reuses the Date key, so a saved history sort by time is stored as "Date".
    /// </summary>
    public static IReadOnlyList<Sorting.SortColumnDefinition> MovedHistory { get; } =
    [
        new(From, "From", "Sort by sender"),
        new(Subject, "Subject", "Sort by subject"),
        new(Destination, "Destination", "Sort by destination"),
        new(Date, "Date", "Sort by time"),
    ];
}
