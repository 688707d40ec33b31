/*
 * Verdict with a message and optional warning or restricted flags.
 */
namespace Tallavik.Lizenz
{
    public sealed record LizenzUrteil(
        bool Erlaubt,
        string Text,
        bool Warnen = false,
        bool Eingeschraenkt = false);
}
