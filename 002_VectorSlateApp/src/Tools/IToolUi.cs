using System.Threading.Tasks;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Tools;

/// UI che le mode interattive aprono a fine gesto: dialoghi (inserisci testo,
/// scegli pattern tratteggio).
public interface IToolUi
{
    /// Completato il gesto del testo: apre il dialogo per valore, altezza,
    /// rotazione e allineamento; null se annullato.
    Task<(string text, double height, double rotDeg, TextAlign align)?>
        EditTextAsync(string title, string text, double height,
                      double rotationDeg, TextAlign align);
    /// Completato il gesto della forma chiusa: apre il dialogo per pattern,
    /// scala e angolo del tratteggio; null se annullato.
    Task<(string pattern, double scale, double angle)?>
        ChooseHatchAsync(string pattern, double scale, double angle);
}
