/*
 * Enumerates the seventeen editing, drawing, markup, note and link tools.
 */
namespace PdfTextEditor;

public enum Tool
{
    Edit,
    Delete,
    TextBox,
    Image,
    ImageEdit,
    Table,
    Chart,
    Rect,
    Ellipse,
    Line,
    Arrow,
    Pen,
    Highlight,
    Underline,
    Strike,
    Note,
    Link
}
