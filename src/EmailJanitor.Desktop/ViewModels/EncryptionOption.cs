using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>Encryption option presets for the UI.</summary>
public sealed record EncryptionOption(string Label, ConnectionEncryption Value)
{
    /// <summary>
    /// Combo boxes without a template display ToString, so the label is what the user sees.
    /// </summary>
    public override string ToString() => Label;
}
