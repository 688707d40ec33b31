/*
 * String constants for two value sets, Arten and NachKulanz, each holding two lowercase codes.
 */
namespace Tallavik.Lizenz;

public static class Arten
{
    public const string Lizenz = "lizenz";
    public const string Test = "test";
}

public static class NachKulanz
{
    public const string Aus = "aus";
    public const string Eingeschraenkt = "eingeschraenkt";
}
