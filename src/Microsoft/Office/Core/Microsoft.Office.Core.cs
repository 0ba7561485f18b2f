/*
 * Declares COM interface and enum types for the Office core object model, called through fixed
 * dispatch ids and matched to the same types elsewhere by their Guid or TypeIdentifier. The ribbon
 * types work in both directions: IRibbonExtensibility returns markup for a ribbon id,
 * IRibbonControl exposes a control's Id and Tag, and IRibbonUI requests a full or single-control
 * refresh. Task panes come through ICustomTaskPaneConsumer, which is handed an ICTPFactory whose
 * CreateCTP builds a pane. Text colour is reached by walking TextRange2, then Font2, then
 * FillFormat, then ColorFormat.
 */
namespace Microsoft.Office.Core
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Because DefaultMember names Item, a late-bound read of the dialog's default value lands on
    /// the dispatch id 0 property. Show and Execute are reached only by their dispatch ids, so
    /// those numbers must not change.
    /// </summary>
    [ComImport, TypeIdentifier, DefaultMember("Item"), Guid("000C0362-0000-0000-C000-000000000046")]
    public interface FileDialog : _IMsoDispObj
    {
        [DispId(0)]
        string Item { [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x60030011), MethodImpl(MethodImplOptions.InternalCall)]
        int Show();
        [DispId(0x60030012), MethodImpl(MethodImplOptions.InternalCall)]
        void Execute();
    }

    [ComImport, TypeIdentifier, Guid("000C033E-0000-0000-C000-000000000046")]
    public interface ICustomTaskPaneConsumer
    {
        /// <summary>
        /// In these types the factory reaches the consumer only through this call, so an
        /// implementer has to keep the reference to create panes later.
        /// </summary>
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        void CTPFactoryAvailable([In, MarshalAs(UnmanagedType.Interface)] ICTPFactory CTPFactoryInst);
    }

    [ComImport, Guid("000C0312-0000-0000-C000-000000000046"), DefaultMember("RGB"), TypeIdentifier]
    public interface ColorFormat : _IMsoDispObj
    {
        /// <summary>
        /// RGB is also the default member, so reading or assigning the object's default value goes
        /// through dispatch id 0.
        /// </summary>
        [DispId(0)]
        int RGB { [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
    }

    [ComImport, TypeIdentifier, Guid("000C0314-0000-0000-C000-000000000046")]
    public interface FillFormat : _IMsoDispObj
    {
        [DispId(0x65)]
        ColorFormat ForeColor
        {
            [DispId(0x65), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get;
            [DispId(0x65), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.Interface)] set;
        }

        /// <summary>
        /// The type is MsoTriState rather than bool, so assignments use msoTrue (-1) or msoFalse
        /// (0), and the property's type also admits the mixed and toggle members.
        /// </summary>
        [DispId(0x71)]
        MsoTriState Visible { [DispId(0x71), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x71), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
    }

    [ComImport, Guid("000C0395-0000-0000-C000-000000000046"), TypeIdentifier]
    public interface IRibbonControl
    {
        [DispId(1)]
        string Id { [DispId(1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(3)]
        string Tag { [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    [ComImport, Guid("000C0396-0000-0000-C000-000000000046"), TypeIdentifier]
    public interface IRibbonExtensibility
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetCustomUI([In, MarshalAs(UnmanagedType.BStr)] string RibbonID);
    }

    [ComImport, Guid("000C03A7-0000-0000-C000-000000000046"), TypeIdentifier]
    public interface IRibbonUI
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        void Invalidate();
        /// <summary>
        /// Refreshes only the control whose id is given, while Invalidate refreshes them all.
        /// </summary>
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        void InvalidateControl([In, MarshalAs(UnmanagedType.BStr)] string ControlID);
    }

    [ComImport, Guid("000C033D-0000-0000-C000-000000000046"), TypeIdentifier]
    public interface ICTPFactory
    {
        /// <summary>
        /// CTPParentWindow is optional and marshalled as a VARIANT, so callers may omit it; both
        /// strings cross as BSTRs.
        /// </summary>
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CustomTaskPane CreateCTP([In, MarshalAs(UnmanagedType.BStr)] string CTPAxID, [In, MarshalAs(UnmanagedType.BStr)] string CTPTitle, [Optional, In, MarshalAs(UnmanagedType.Struct)] object CTPParentWindow);
    }

    [ComImport, Guid("000C0397-0000-0000-C000-000000000046"), TypeIdentifier]
    public interface TextRange2 : _IMsoDispObj, IEnumerable
    {
        [DispId(0)]
        string Text { [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// C# sees this as an indexer named Characters. Both arguments default to -1, so omitted
        /// arguments pass -1 through to the dispatch call.
        /// </summary>
        [DispId(7), IndexerName("Characters")]
        TextRange2 this[[In] int Start = -1, [In] int Length = -1]
        {
            [DispId(7), MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        [DispId(11)]
        Font2 Font { [DispId(11), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(12)]
        int Length { [DispId(12), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }

    [ComImport, Guid("000C039A-0000-0000-C000-000000000046"), TypeIdentifier]
    public interface Font2 : _IMsoDispObj
    {
        /// <summary>
        /// Fill leads on to FillFormat.ForeColor and then ColorFormat.RGB, which is the path for
        /// reading or setting a text run's colour.
        /// </summary>
        [DispId(15)]
        FillFormat Fill { [DispId(15), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// Enum values cross COM as raw ints, so each member's number, not its name, must match. The
    /// attribute pairs a scope Guid with the full type name for equivalence.
    /// </summary>
    [TypeIdentifier("2DF8D04C-5BFA-101B-BDE5-00AA0044DE52", "Microsoft.Office.Core.MsoArrowheadStyle")]
    public enum MsoArrowheadStyle
    {
        msoArrowheadStyleMixed = -2,
        msoArrowheadNone = 1,
        msoArrowheadTriangle = 2,
        msoArrowheadOpen = 3,
        msoArrowheadStealth = 4,
        msoArrowheadDiamond = 5,
        msoArrowheadOval = 6
    }

    [TypeIdentifier("2DF8D04C-5BFA-101B-BDE5-00AA0044DE52", "Microsoft.Office.Core.MsoCTPDockPosition")]
    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionTop = 1,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3,
        msoCTPDockPositionFloating = 4
    }

    [TypeIdentifier("2DF8D04C-5BFA-101B-BDE5-00AA0044DE52", "Microsoft.Office.Core.MsoEditingType")]
    public enum MsoEditingType
    {
        msoEditingAuto = 0,
        msoEditingCorner = 1,
        msoEditingSmooth = 2,
        msoEditingSymmetric = 3
    }

    [TypeIdentifier("2DF8D04C-5BFA-101B-BDE5-00AA0044DE52", "Microsoft.Office.Core.MsoFileDialogType")]
    public enum MsoFileDialogType
    {
        msoFileDialogOpen = 1,
        msoFileDialogSaveAs = 2,
        msoFileDialogFilePicker = 3,
        msoFileDialogFolderPicker = 4
    }

    [TypeIdentifier("2DF8D04C-5BFA-101B-BDE5-00AA0044DE52", "Microsoft.Office.Core.MsoSegmentType")]
    public enum MsoSegmentType
    {
        msoSegmentLine = 0,
        msoSegmentCurve = 1
    }

    [TypeIdentifier("2DF8D04C-5BFA-101B-BDE5-00AA0044DE52", "Microsoft.Office.Core.MsoTextOrientation")]
    public enum MsoTextOrientation
    {
        msoTextOrientationMixed = -2,
        msoTextOrientationHorizontal = 1,
        msoTextOrientationUpward = 2,
        msoTextOrientationDownward = 3,
        msoTextOrientationVerticalFarEast = 4,
        msoTextOrientationVertical = 5,
        msoTextOrientationHorizontalRotatedFarEast = 6
    }

    [TypeIdentifier("2DF8D04C-5BFA-101B-BDE5-00AA0044DE52", "Microsoft.Office.Core.MsoTriState")]
    public enum MsoTriState
    {
        /// <summary>
        /// msoTrue is -1, the COM VARIANT_BOOL true; a value of 1 matches msoCTrue, not msoTrue.
        /// </summary>
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
        msoTriStateToggle = -3,
        msoTriStateMixed = -2
    }

    [TypeIdentifier("2DF8D04C-5BFA-101B-BDE5-00AA0044DE52", "Microsoft.Office.Core.MsoVerticalAnchor")]
    public enum MsoVerticalAnchor
    {
        msoVerticalAnchorMixed = -2,
        msoAnchorTop = 1,
        msoAnchorTopBaseline = 2,
        msoAnchorMiddle = 3,
        msoAnchorBottom = 4,
        msoAnchorBottomBaseLine = 5
    }

    [TypeIdentifier("2DF8D04C-5BFA-101B-BDE5-00AA0044DE52", "Microsoft.Office.Core.MsoZOrderCmd")]
    public enum MsoZOrderCmd
    {
        msoBringToFront = 0,
        msoSendToBack = 1,
        msoBringForward = 2,
        msoSendBackward = 3,
        msoBringInFrontOfText = 4,
        msoSendBehindText = 5
    }
}
