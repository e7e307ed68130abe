/*
 * Immutable record holding the tone, label, title and detail of one connection message.
 */
namespace EmailJanitor.Desktop.ViewModels;

public sealed record ConnectionMessage(
    ConnectionMessageTone Tone,
    string Label,
    string Title,
    string Detail);
