using QRCoder;

namespace TelreRen.Agent.Windows;

/// <summary>The link a parent's app opens from the QR code, and the code's modules.</summary>
internal static class PairingQr
{
    /// <summary>The server's qr_url as it is; a bare claim token is wrapped in the same form.</summary>
    public static string Payload(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out _) ? value : "telreren://pair?token=" + Uri.EscapeDataString(value);

    /// <summary>The QR modules, dark as true, with the quiet zone around them.</summary>
    public static bool[,] Matrix(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var rows = data.ModuleMatrix;
        var modules = new bool[rows.Count, rows.Count];
        for (var row = 0; row < rows.Count; row++)
        {
            for (var column = 0; column < rows.Count; column++)
            {
                modules[row, column] = rows[row][column];
            }
        }

        return modules;
    }
}
