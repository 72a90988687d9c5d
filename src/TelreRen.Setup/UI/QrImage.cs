/*
 * Turns a claim token into a QR matrix through PairingQr and paints each set module as a black
 * square on a white bitmap.
 */
using TelreRen.Agent.Windows;

namespace TelreRen.Setup.UI;

/// <summary>Draws the pairing code as a black-on-white bitmap.</summary>
internal static class QrImage
{
    public static Bitmap Render(string claimToken, int scale = 6)
    {
        bool[,] modules = PairingQr.Matrix(PairingQr.Payload(claimToken));
        int size = modules.GetLength(0);
        // The side length comes from the first dimension alone, so a 25-module matrix at scale 6
        // gives a 150-pixel square.
        var bitmap = new Bitmap(size * scale, size * scale);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    if (modules[row, column])
                        graphics.FillRectangle(Brushes.Black, column * scale, row * scale, scale, scale);
                }
            }
        }
        // The Graphics is disposed by this point, and the caller owns the bitmap.
        return bitmap;
    }
}
