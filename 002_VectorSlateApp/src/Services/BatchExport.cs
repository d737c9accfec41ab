/*
 * Exports a DXF file without a UI. It checks the argument count, loads the file named by the
 * second argument and applies the optional flags to PlotOptions. It then renders in the format
 * chosen by the first argument and writes the bytes to the path in the third. The exit code is 2
 * for too few arguments, 1 for any exception while loading, rendering or writing, and 0 on
 * success.
 */
using System.Text;
using VectorSlate.App.Render;
using VectorSlate.Core.IO;

namespace VectorSlate.App.Services;

/// <summary>
/// Befehlszeilen-Export ohne Oberfläche: liest eine DXF-Datei und schreibt sie als
/// PDF, PNG oder SVG.
/// </summary>
public static class BatchExport
{
    public static int Run(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine(
                "Aufruf: vectorslate --pdf|--png|--svg EINGABE.dxf AUSGABE " +
                "[--papier=A4|A3|A2|A1|A0|Letter] [--hoch] [--massstab=1:10] [--sw] " +
                "[--ohne-schriftfeld] [--titel=…] [--dpi=200]");
            return 2;
        }
        try
        {
            CadFonts.Initialize();
            var result = DxfIO.Load(args[1]);
            var opts = new PlotOptions { Title = Path.GetFileNameWithoutExtension(args[1]) };
            // Options start at the fourth argument, and unrecognized ones are ignored. The slices
            // skip the prefix, e.g. "--papier=A3"[9..] is "A3". A --dpi value that does not parse
            // as an integer leaves the default.
            foreach (string a in args.Skip(3))
            {
                if (a.StartsWith("--papier=")) opts.Paper = a[9..];
                else if (a == "--hoch") opts.Landscape = false;
                else if (a.StartsWith("--massstab=")) opts.Scale = a[11..];
                else if (a == "--sw") opts.Monochrome = true;
                else if (a == "--ohne-schriftfeld") opts.TitleBlock = false;
                else if (a.StartsWith("--titel=")) opts.Title = a[8..];
                else if (a.StartsWith("--dpi=") && int.TryParse(a[6..], out int dpi)) opts.Dpi = dpi;
            }
            // Any first argument other than --png or --svg, including --pdf or a misspelling,
            // produces PDF. SVG export uses only the monochrome flag from the options.
            byte[] data = args[0] switch
            {
                "--png" => Plot.Png(result.Drawing, opts),
                "--svg" => Encoding.UTF8.GetBytes(SvgExport.ToSvg(result.Drawing, opts.Monochrome)),
                _ => Plot.Pdf(result.Drawing, opts),
            };
            File.WriteAllBytes(args[2], data);
            Console.WriteLine($"{args[2]}: {data.Length} Bytes, {result.Drawing.Entities.Count} Objekte");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Fehler: " + ex.Message);
            return 1;
        }
    }
}
