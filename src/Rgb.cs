namespace PdfTextEditor;

// An RGB colour as a small value type.
public readonly record struct Rgb(int R, int G, int B);
