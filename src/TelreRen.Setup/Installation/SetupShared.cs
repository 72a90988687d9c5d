/*
 * Two immutable value-equality records: installation settings, and a done-against-total count
 * tagged with a file name.
 */
namespace TelreRen.Setup.Installation;

internal sealed record InstallOptions(
    string ApiUrl,
    bool FilterInternet,
    string PayloadDirectory,
    string SetupExecutable,
    string Version = "1.0.0");

internal sealed record ModelsProgress(long Done, long Total, string File);
