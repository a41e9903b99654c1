/*
 * Declares local COM interop views of Internet Explorer's HTML object model, so managed code can
 * reach windows, documents, forms, selects, tables, scripts and styles in a hosted page. Each
 * interface is bound to its COM counterpart by GUID. TypeIdentifier makes each one type-equivalent
 * to any other declaration with the same GUID. Only the members the program uses are named, and
 * placeholder methods hold the rest of each vtable open so those members stay at their real slot
 * offsets.
 */
namespace mshtml {
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Collections;

    /// <summary>
    /// Base of IHTMLWindow2. DefaultMember makes item the default member, so frames can be fetched
    /// through it by index or by name.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsDual), TypeIdentifier, Guid("332C4426-26CB-11D0-B483-00C04FD90119"), DefaultMember("item")]
    public interface IHTMLFramesCollection2
    {
        /// <summary>
        /// pvarIndex crosses as a VARIANT, so either an int index or a string frame name fits, and
        /// the result also comes back as a VARIANT.
        /// </summary>
        [DispId(0), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object item([In, MarshalAs(UnmanagedType.Struct)] ref object pvarIndex);
    }

    /// <summary>
    /// COM interop interfaces do not take on the base interface's vtable layout, so members of
    /// IHTMLFramesCollection2 must be redeclared here ahead of this interface's own members.
    /// </summary>
    [ComImport, DefaultMember("item"), InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("332C4427-26CB-11D0-B483-00C04FD90119"), TypeIdentifier]
    public interface IHTMLWindow2 : IHTMLFramesCollection2 {
        /// <summary>
        /// The new modifier hides the base declaration, and this slot sits directly after the
        /// IDispatch methods, matching the base interface's first member.
        /// </summary>
        [DispId(0), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        new object item([In, MarshalAs(UnmanagedType.Struct)] ref object pvarIndex);
        #region _VtblGap1
        /// <summary>
        /// Placeholder that reserves vtable slots for members this code does not call; the trailing
        /// number is how many slots are skipped, here 20. Removing a gap or changing its count
        /// shifts every later member, so calls would land on the wrong native method.
        /// </summary>
        [SpecialName]
        void _VtblGap1_20();
        #endregion

        [DispId(12)]
        IHTMLWindow2 parent { [DispId(12), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        #region _VtblGap2
        [SpecialName]
        void _VtblGap2_23();
        #endregion

        /// <summary>
        /// Marshalled as an interface pointer, so the window's document comes back already typed as
        /// IHTMLDocument2.
        /// </summary>
        [DispId(1151)]
        IHTMLDocument2 document { [DispId(1151), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// The @ prefix is needed because event is a C# keyword; the property yields the event
        /// object for the event being handled.
        /// </summary>
        [DispId(1152)]
        IHTMLEventObj @event { [DispId(1152), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        #region _VtblGap3
        [SpecialName]
        void _VtblGap3_3();
        #endregion

        [DispId(1156)]
        IHTMLScreen screen { [DispId(1156), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        #region _VtblGap4
        [SpecialName]
        void _VtblGap4_10();
        #endregion

        /// <summary>
        /// Runs code as script in this window's context. When language is omitted, "JScript" is
        /// passed, and the script's result returns as a VARIANT.
        /// </summary>
        [DispId(1165), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object execScript([In, MarshalAs(UnmanagedType.BStr)] string code, [In, MarshalAs(UnmanagedType.BStr), Optional, DefaultParameterValue("JScript")] string language);
    }

    /// <summary>
    /// Inheriting IEnumerable lets callers walk the element with foreach, and item is the default
    /// member for indexed access.
    /// </summary>
    [ComImport]
    [Guid("3050F244-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    [DefaultMember("item")]
    public interface IHTMLSelectElement : IEnumerable
    {
        #region _VtblGap1
        [SpecialName]
        void _VtblGap1_6();
        #endregion

        /// <summary>
        /// Typed dynamic and marshalled as IDispatch, so members of the options collection are
        /// resolved by name at runtime instead of through a vtable.
        /// </summary>
        [DispId(1005)]
        dynamic options { [DispId(1005), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        #region _VtblGap2
        [SpecialName]
        void _VtblGap2_2();
        #endregion

        /// <summary>
        /// A read-write property takes two vtable slots, one for the getter and one for the setter,
        /// so the gap counts around it must allow for both.
        /// </summary>
        [DispId(1010)]
        int selectedIndex { [DispId(1010), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1010), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        #region _VtblGap3
        [SpecialName]
        void _VtblGap3_1();
        #endregion

        /// <summary>
        /// The value crosses as a BSTR in both directions.
        /// </summary>
        [DispId(1011)]
        string value { [DispId(1011), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1011), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        #region _VtblGap4
        [SpecialName]
        void _VtblGap4_8();
        #endregion

        /// <summary>
        /// Both arguments are optional, and an omitted one is passed as a missing VARIANT, so
        /// callers can look up by name, by index or by both.
        /// </summary>
        [DispId(0), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object item([In, Optional, MarshalAs(UnmanagedType.Struct)] object name, [In, Optional, MarshalAs(UnmanagedType.Struct)] object index);
    }

    [ComImport]
    [Guid("3050F28B-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IHTMLScriptElement
    {
        #region _VtblGap1
        [SpecialName]
        void _VtblGap1_6();
        #endregion

        /// <summary>
        /// Reads or replaces the script element's source text.
        /// </summary>
        [DispId(0x3ee)]
        string text { [DispId(0x3ee), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x3ee), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport]
    [Guid("3050F84A-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IHTMLScreen2
    {
        #region _VtblGap1
        [SpecialName]
        void _VtblGap1_2();
        #endregion

        /// <summary>
        /// IHTMLScreen2 is a separate interface from IHTMLScreen, so a screen object must be cast
        /// to it before deviceXDPI can be read.
        /// </summary>
        [DispId(1011)]
        int deviceXDPI { [DispId(1011), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }

    [ComImport]
    [Guid("3050F35C-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IHTMLScreen
    {
        #region _VtblGap1
        [SpecialName]
        void _VtblGap1_8();
        #endregion

        /// <summary>
        /// Gives the screen width in pixels that is available to windows.
        /// </summary>
        [DispId(1007)]
        int availWidth { [DispId(1007), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }

    [ComImport]
    [Guid("3050F23D-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IHTMLTableCell
    {
        /// <summary>
        /// rowSpan and colSpan sit at the very start of the vtable with no gap before them, so
        /// their declared order must stay as it is.
        /// </summary>
        [DispId(0x7d1)]
        int rowSpan { [DispId(0x7d1), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x7d1), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        [DispId(0x7d2)]
        int colSpan { [DispId(0x7d2), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x7d2), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        #region _VtblGap1
        [SpecialName]
        void _VtblGap1_18();
        #endregion

        /// <summary>
        /// Declared as a VARIANT, so height accepts either a number or a string value.
        /// </summary>
        [DispId(-2147418106)]
        object height { [DispId(-2147418106), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Struct)] get; [DispId(-2147418106), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.Struct)] set; }
    }

    [ComImport]
    [Guid("3050F23C-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public partial interface IHTMLTableRow
    {
        #region _VtblGap1
        [SpecialName]
        void _VtblGap1_14();
        #endregion

        /// <summary>
        /// Returns the row's cells as an element collection.
        /// </summary>
        [DispId(0x3ea)]
        IHTMLElementCollection cells { [DispId(0x3ea), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Inserts a new cell and returns it as a late-bound dynamic object. When index is omitted,
        /// -1 is passed, which appends the cell after the last one.
        /// </summary>
        [DispId(0x3eb)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        dynamic insertCell([In, Optional, DefaultParameterValue(-1)] int index);
    }

    [ComImport]
    [Guid("3050F21E-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IHTMLTable
    {
        #region _VtblGap1
        [SpecialName]
        void _VtblGap1_25();
        #endregion

        /// <summary>
        /// Returns the table's rows as an element collection.
        /// </summary>
        [DispId(0x3f8)]
        IHTMLElementCollection rows { [DispId(0x3f8), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        #region _VtblGap2
        [SpecialName]
        void _VtblGap2_18();
        #endregion

        /// <summary>
        /// Uses the same -1 default as insertCell, so omitting index appends the new row at the
        /// end.
        /// </summary>
        [DispId(0x408), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        dynamic insertRow([In, Optional, DefaultParameterValue(-1)] int index);
    }

    [ComImport]
    [Guid("3050F211-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IHTMLOptionElement
    {
        /// <summary>
        /// Setting selected to true selects this option within its select element.
        /// </summary>
        [DispId(0x3e9)]
        bool selected { [DispId(0x3e9), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x3e9), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        #region _VtblGap1
        [SpecialName]
        void _VtblGap1_6();
        #endregion

        [DispId(0x3ec)]
        string text { [DispId(0x3ec), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x3ec), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// Only display and cssText are mapped here, after a gap of 124 slots.
    /// </summary>
    [ComImport]
    [Guid("3050F25E-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IHTMLStyle
    {
        #region _VtblGap1
        [SpecialName]
        void _VtblGap1_124();
        #endregion

        /// <summary>
        /// Setting display to "none" hides the element, and an empty string returns it to its
        /// default display.
        /// </summary>
        [DispId(-2147413041)]
        string display { [DispId(-2147413041), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(-2147413041), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        #region _VtblGap2
        [SpecialName]
        void _VtblGap2_25();
        #endregion

        /// <summary>
        /// Reads or replaces the whole inline style declaration as a single string.
        /// </summary>
        [DispId(-2147413013)]
        string cssText { [DispId(-2147413013), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(-2147413013), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// Like IHTMLSelectElement, this interface is enumerable and has item as its default member,
    /// here over the form's controls.
    /// </summary>
    [ComImport]
    [Guid("3050F1F7-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    [DefaultMember("item")]
    public interface IHTMLFormElement : IEnumerable
    {
        #region _VtblGap1
        [SpecialName]
        void _VtblGap1_17();
        #endregion

        /// <summary>
        /// Submits the form to its target.
        /// </summary>
        [DispId(0x3f1), MethodImpl(MethodImplOptions.InternalCall)]
        void submit();
        #region _VtblGap2
        [SpecialName]
        void _VtblGap2_4();
        #endregion

        /// <summary>
        /// Looks up a form control by name or by index, and any omitted argument is passed as a
        /// missing VARIANT.
        /// </summary>
        [DispId(0), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object item([In, Optional, MarshalAs(UnmanagedType.Struct)] object name, [In, Optional, MarshalAs(UnmanagedType.Struct)] object index);
    }
}
