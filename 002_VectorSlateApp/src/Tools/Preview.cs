using System.Collections.Generic;
using VectorSlate.Core.Geometry;
using VectorSlate.Core.Model;

namespace VectorSlate.App.Tools
{
    /// <summary>
    /// Das Hilfsgeruest, das ein Werkzeug waehrend der Eingabe zeigt: vorlaeufige
    /// Objekte und Fuehrungslinien.
    /// </summary>
    public sealed class Preview
    {
        public List<Entity> Entities { get; } = new();
        public List<(V2, V2)> Guides { get; } = new();
        /// <summary>
        /// Both lists are cleared together, so no stale guides survive a cleared preview.
        /// </summary>
        public void Clear() { Entities.Clear(); Guides.Clear(); }
    }
}
