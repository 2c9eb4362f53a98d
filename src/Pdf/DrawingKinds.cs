/*
 * Enumerates drawable shape kinds and text-markup styles.
 */
namespace PdfTextEditor.Pdf;

public enum ShapeKind { Rect, Ellipse, Line, Arrow }
public enum MarkKind { Highlight, Underline, Strike }
