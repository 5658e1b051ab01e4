namespace ZalbeTra.Server.Core.WordImport.Wmf
{ internal sealed class WmfPoint { public int X, Y; public WmfPoint(int x, int y) { X = x; Y = y; } } }
