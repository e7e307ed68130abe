/*
 * Saves, loads and deletes a single scan-queue checkpoint file through LocalScanCheckpoint, and
 * builds a fingerprint of the settings that a scan depends on. The fingerprint covers the assembly
 * version, the local time zone, the raw bytes of several settings files and the current-day
 * boundaries derived from configured daily cutoffs. That data is serialized and passed to
 * LocalScanCheckpoint.Hash. SaveAsync and ClearAsync share a semaphore; LoadAsync and Clear do not
 * take it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Desktop.Services;

public sealed record OrganizationQueueCheckpoint(
    string Settings,
    string[] Queue,
    string[] Completed,
    OrganizationReviewSnapshot[] Reviews);

public sealed class LocalOrganizationScanRecoveryStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The checkpoint lives as queue.dat inside the LocalScanCheckpoint directory.
    /// </summary>
    private string PathName => Path.Combine(LocalScanCheckpoint.DirectoryPath, "queue.dat");

    public string SettingsFingerprint()
    {
        // The settings files are read from the parent folder of the checkpoint directory.
        var root = Path.GetDirectoryName(LocalScanCheckpoint.DirectoryPath);
        var files = new[] { "organization-content-rules.json", "organization-daily-cutoff.json", "organization-sender-memory.json", "organization-trash-rules.json", "custom-organization-folders.json" };
        // Each file contributes its name and its Base64 contents, or an empty string when missing,
        // so creating, deleting or editing any of them changes the fingerprint.
        var inputs = files.Select(name => new { name, value = File.Exists(Path.Combine(root!, name)) ? Convert.ToBase64String(File.ReadAllBytes(Path.Combine(root!, name))) : "" }).ToArray();

        var cutoffPath = Path.Combine(root!, "organization-daily-cutoff.json");
        // Seeded with the default cutoff; the set drops duplicates when several accounts share a
        // time.
        var cutoffs = new HashSet<TimeOnly> { OrganizationScanOptions.DefaultDailyCutoff };
        if (File.Exists(cutoffPath))
        {
            try
            {
                // A malformed cutoff file is skipped here, leaving only the default cutoff,
                // although its bytes still feed the inputs above.
                using var document = JsonDocument.Parse(File.ReadAllText(cutoffPath));
                if (document.RootElement.TryGetProperty("Accounts", out var accounts) && accounts.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in accounts.EnumerateObject())
                    {
                        // Only integer account values from 0 to 1439 count. For example, 1020 adds
                        // 17:00, while objects, strings or 1500 are skipped.
                        if (property.Value.ValueKind == JsonValueKind.Number
                            && property.Value.TryGetInt32(out var minutes)
                            && minutes is >= 0 and <= 1439)
                        {
                            cutoffs.Add(TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(minutes)));
                        }
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        // Sorted so the order is stable. The disabled cutoff becomes null, and every other cutoff
        // becomes a boundary computed from the current UTC time in the local zone, so the result
        // depends on when it is called as well as on file contents.
        var boundaries = cutoffs
            .OrderBy(cutoff => cutoff)
            .Select(cutoff => cutoff == OrganizationScanOptions.DisabledDailyCutoff
                ? (DateTimeOffset?)null
                : OrganizationCurrentDayPolicy.GetCurrentDayBoundary(
                    DateTimeOffset.UtcNow,
                    cutoff,
                    TimeZoneInfo.Local))
            .ToArray();

        // A different assembly version or local time zone id yields a different fingerprint even
        // when the settings files are unchanged.
        var version = typeof(LocalOrganizationScanRecoveryStore).Assembly.GetName().Version?.ToString();
        return LocalScanCheckpoint.Hash(JsonSerializer.Serialize(new { version, timezone = TimeZoneInfo.Local.Id, boundaries, inputs }));
    }

    public async Task SaveAsync(OrganizationQueueCheckpoint checkpoint, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try { await LocalScanCheckpoint.SaveAsync(PathName, checkpoint, token).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public Task<OrganizationQueueCheckpoint?> LoadAsync(CancellationToken token) =>
        LocalScanCheckpoint.LoadAsync<OrganizationQueueCheckpoint>(PathName, token);

    public async Task ClearAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (File.Exists(PathName)) File.Delete(PathName);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Deletes the checkpoint synchronously, without waiting on the gate.
    /// </summary>
    public void Clear()
    {
        if (File.Exists(PathName)) File.Delete(PathName);
    }
}
