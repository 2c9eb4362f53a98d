using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfTextEditor;

// One text-showing operator in a page's content stream (Tj, ', ", or TJ).
// An "editable" op is a simple show of one literal string using a decodable
// font: a token we can replace in place while preserving shape and font.
public sealed record OpInfo(
    int Index,          // operator position in the content stream (ordering)
    string Text,        // decoded text (for TJ, all string elements joined)
    double Left,        // text-space-derived page bounding box in PDF points
    double Right,
    double Bottom,
    double Top,
    bool Editable,
    string FontName,
    bool Bold,
    bool Italic);

// A logical run of one or more operators that read as a single visual unit
// (e.g. a sentence a PDF writer split into several adjacent TJ pieces).
public sealed record TextRun(
    IReadOnlyList<OpInfo> Ops,
    string Text,
    double Left, double Right, double Bottom, double Top,
    string FontName,
    bool Bold,
    bool Italic)
{
    /// <summary>
    /// Assumes Ops is non-empty; an empty run throws here rather than returning a default index.
    /// </summary>
    public int PrimaryIndex => Ops[0].Index;
    /// <summary>
    /// Builds a new list on every access, in the same order as Ops.
    /// </summary>
    public IReadOnlyList<int> Indices => Ops.Select(o => o.Index).ToList();
    /// <summary>
    /// Clamped to at least 1 point so a zero-height or inverted box never yields zero or negative
    /// size, e.g. Top 10, Bottom 10 gives 1.
    /// </summary>
    public double Height => Math.Max(1, Top - Bottom);
    public double Width => Math.Max(1, Right - Left);
}

/// <summary>
/// ShowCount is stored separately from Ops.Count, which holds only the ops listed here.
/// </summary>
public sealed record PageAnalysis(
    IReadOnlyList<OpInfo> Ops,
    IReadOnlyList<TextRun> Runs,
    int ShowCount,
    double BoxLeft, double BoxBottom, double BoxWidth, double BoxHeight,
    int Rotation,
    int PageCount);
