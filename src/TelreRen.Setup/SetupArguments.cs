/*
 * Turns command-line words into a record of setup options, folding each recognized switch into a
 * fresh copy made with `with`, so a repeated option keeps its last value. Leading dashes and
 * slashes are stripped and case is ignored, so "/Update", "--update" and "update" all match.
 * Valued options take either "name=value" or the following argument. Unrecognized words are
 * skipped.
 */
namespace TelreRen.Setup;

internal sealed record SetupArguments
{
    public bool SelfTest { get; init; }

    public bool Uninstall { get; init; }

    public bool Update { get; init; }

    public bool Relaunched { get; init; }

    public bool DryRun { get; init; }

    public string? PayloadDirectory { get; init; }

    public string? ApiUrl { get; init; }

    public string? Language { get; init; }

    public string? Output { get; init; }

    public static SetupArguments Parse(IEnumerable<string> args)
    {
        var list = args.ToList();
        var result = new SetupArguments();
        for (var index = 0; index < list.Count; index++)
        {
            var argument = list[index];
            var flag = argument.TrimStart('-', '/').ToLowerInvariant();
            switch (flag)
            {
                case "uninstall":
                    result = result with { Uninstall = true };
                    break;
                case "self-test" or "selftest":
                    result = result with { SelfTest = true };
                    break;
                case "dry-run" or "dryrun":
                    result = result with { DryRun = true };
                    break;
                case "update":
                    result = result with { Update = true };
                    break;
                case "relaunched":
                    result = result with { Relaunched = true };
                    break;
                default:
                    if (Value("payload", list, ref index, flag, argument) is { } payload)
                    {
                        result = result with { PayloadDirectory = payload };
                    }
                    else if (Value("api", list, ref index, flag, argument) is { } api)
                    {
                        result = result with { ApiUrl = api };
                    }
                    else if (Value("lang", list, ref index, flag, argument) is { } language)
                    {
                        // Any value starting with "tr" in any case, such as "TR-tr", becomes "tr";
                        // every other value, such as "de", falls back to "en".
                        result = result with { Language = language.StartsWith("tr", StringComparison.OrdinalIgnoreCase) ? "tr" : "en" };
                    }
                    else if (Value("out", list, ref index, flag, argument) is { } output)
                    {
                        result = result with { Output = output };
                    }

                    break;
            }
        }

        return result;
    }

    private static string? Value(string name, List<string> list, ref int index, string flag, string argument)
    {
        if (flag.StartsWith(name + "=", StringComparison.Ordinal))
        {
            return argument[(argument.IndexOf('=') + 1)..];
        }

        if (flag == name && index + 1 < list.Count)
        {
            // Advancing the caller's index consumes the next argument, so "payload D:\p" uses two
            // entries. A bare name as the last argument returns null and is ignored.
            return list[++index];
        }

        return null;
    }
}
