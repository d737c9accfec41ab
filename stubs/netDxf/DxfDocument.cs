// Stand-in for the netDxf library (not served by any registry): written from DxfIO.cs's calls.
namespace netDxf;

internal static class Placeholder { }
