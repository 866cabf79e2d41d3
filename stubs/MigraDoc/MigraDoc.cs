// Adapter, not the MigraDoc library: the few MigraDoc names that PdfExportService uses, mapped onto
// MigraDocCore.Rendering (MIT), which lays out and renders the document. The one served MigraDoc
// package is AGPL and is not used.
using Core = MigraDocCore.DocumentObjectModel;
using CoreTables = MigraDocCore.DocumentObjectModel.Tables;

namespace MigraDoc.DocumentObjectModel
{
    /// <summary>A document; it holds the MigraDocCore document that is rendered.</summary>
    public sealed class Document
    {
        internal Core.Document Inner { get; } = new Core.Document();
        public Core.DocumentInfo Info => Inner.Info;
        public Core.Styles Styles => Inner.Styles;
        public Core.Section AddSection() => Inner.AddSection();
    }

    public static class StyleNames
    {
        public const string Normal = Core.StyleNames.Normal;
    }

    public static class PageFormat
    {
        public const Core.PageFormat A4 = Core.PageFormat.A4;
    }

    public static class Orientation
    {
        public const Core.Orientation Landscape = Core.Orientation.Landscape;
    }

    public static class ParagraphAlignment
    {
        public const Core.ParagraphAlignment Left = Core.ParagraphAlignment.Left;
        public const Core.ParagraphAlignment Center = Core.ParagraphAlignment.Center;
        public const Core.ParagraphAlignment Right = Core.ParagraphAlignment.Right;
    }

    public static class Colors
    {
        public static readonly Core.Color Black = Core.Colors.Black;
        public static readonly Core.Color LightGray = Core.Colors.LightGray;
        public static readonly Core.Color DarkGreen = Core.Colors.DarkGreen;
        public static readonly Core.Color DarkGray = Core.Colors.DarkGray;
        public static readonly Core.Color DarkRed = Core.Colors.DarkRed;
    }

    public static class Color
    {
        public static Core.Color FromRgb(byte r, byte g, byte b) => new Core.Color(r, g, b);
    }
}

namespace MigraDoc.DocumentObjectModel.Tables
{
    public static class VerticalAlignment
    {
        public const CoreTables.VerticalAlignment Center = CoreTables.VerticalAlignment.Center;
    }

    /// <summary>A table row, taken from the MigraDocCore row that Table.AddRow returns.</summary>
    public sealed class Row
    {
        private readonly CoreTables.Row inner;
        private Row(CoreTables.Row inner) => this.inner = inner;
        public static implicit operator Row(CoreTables.Row row) => new Row(row);
        public Core.Shading Shading => inner.Shading;
        public Core.ParagraphFormat Format => inner.Format;
        public CoreTables.Cells Cells => inner.Cells;
        public CoreTables.VerticalAlignment VerticalAlignment
        {
            get => inner.VerticalAlignment;
            set => inner.VerticalAlignment = value;
        }
    }
}

namespace MigraDoc.Rendering
{
    /// <summary>Renders a Document to a PDF document with Unicode text (the exports print Cyrillic).</summary>
    public sealed class PdfDocumentRenderer
    {
        private readonly MigraDocCore.Rendering.PdfDocumentRenderer inner = new MigraDocCore.Rendering.PdfDocumentRenderer(true);
        public MigraDoc.DocumentObjectModel.Document Document { get; set; }
        public PdfSharpCore.Pdf.PdfDocument PdfDocument => inner.PdfDocument;

        public void RenderDocument()
        {
            inner.Document = Document.Inner;
            inner.RenderDocument();
        }
    }
}
