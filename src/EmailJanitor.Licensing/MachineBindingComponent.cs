/*
 * A named hash for one machine trait; the codec requires 16 hex digits.
 */
namespace EmailJanitor.Licensing;

public sealed record MachineBindingComponent(string Name, string Hash);
