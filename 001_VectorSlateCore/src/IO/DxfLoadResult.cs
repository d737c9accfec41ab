/*
 * Bundles a loaded drawing with its skipped-entity count, version and notes.
 */
using System.Collections.Generic;
using netDxf;
using VectorSlate.Core.Model;

namespace VectorSlate.Core.IO;

public sealed record DxfLoadResult(Drawing Drawing, int Skipped, string Version, List<string> Notes);
