// Word 对象模型的替身（stand-in for Microsoft.Office.Interop.Word）：枚举，成员名与取值同真 Word。
namespace Microsoft.Office.Interop.Word
{
    /// <summary>RGB 颜色值：r | g &lt;&lt; 8 | b &lt;&lt; 16（调用方按此强转）</summary>
    public enum WdColor { }

    /// <summary>
    /// Only headings 1 to 6 are defined; Word's enum has many more built-in styles, such as
    /// wdStyleNormal.
    /// </summary>
    public enum WdBuiltinStyle
    {
        wdStyleHeading1 = -2, wdStyleHeading2 = -3, wdStyleHeading3 = -4,
        wdStyleHeading4 = -5, wdStyleHeading5 = -6, wdStyleHeading6 = -7
    }

    public enum WdSaveFormat { wdFormatDocumentDefault = 16 }

    public enum WdCollapseDirection { wdCollapseEnd = 0, wdCollapseStart = 1 }

    public enum WdBorderType { wdBorderLeft = -2, wdBorderBottom = -3 }

    public enum WdLineStyle { wdLineStyleSingle = 1 }

    public enum WdLineWidth { wdLineWidth075pt = 6 }

    public enum WdParagraphAlignment { wdAlignParagraphLeft = 0, wdAlignParagraphCenter = 1, wdAlignParagraphRight = 2 }

    public enum WdUnderline { wdUnderlineSingle = 1 }

    public enum WdInlineShapeType { wdInlineShapeEmbeddedOLEObject = 1, wdInlineShapePicture = 3, wdInlineShapeLinkedPicture = 4 }

    public enum WdSelectionType { wdSelectionIP = 1, wdSelectionNormal = 2, wdSelectionInlineShape = 7 }
}
