// Stand-in for PowerPoint's object model (Microsoft.Office.Interop.PowerPoint): the enums the add-in uses.
// Values follow PowerPoint's type library where the add-in or saved decks depend on them.
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpSelectionType
    {
        ppSelectionNone = 0,
        ppSelectionSlides = 1,
        ppSelectionShapes = 2,
        ppSelectionText = 3
    }

    public enum PpSaveAsFileType
    {
        ppSaveAsPresentation = 1,
        ppSaveAsOpenXMLPresentation = 24,
        ppSaveAsOpenXMLPresentationMacroEnabled = 25,
        ppSaveAsPDF = 32
    }

    public enum PpParagraphAlignment
    {
        ppAlignLeft = 1,
        ppAlignCenter = 2,
        ppAlignRight = 3
    }

    public enum PpAutoSize
    {
        ppAutoSizeNone = 0
    }

    public enum PpSlideLayout
    {
        ppLayoutBlank = 12
    }
}
