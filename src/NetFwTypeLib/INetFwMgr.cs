/*
 * Declares COM interfaces of the Windows Firewall API so managed code can go from the manager's
 * LocalPolicy to the current profile, read or set whether the firewall is on and whether
 * exceptions are allowed, and add, remove or enumerate authorized applications by name and
 * executable path. The runtime routes each member to the COM object, so none has a body, and each
 * Guid attribute must equal the interface identifier the COM object answers to; DispId values name
 * the dispatch members.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace NetFwTypeLib
{


    /// <summary>
    /// Reached through INetFwMgr.LocalPolicy; exposes only the profile currently in effect.
    /// </summary>
    [ComImport, TypeIdentifier, CompilerGenerated, Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC")]
    public interface INetFwPolicy
    {
        [DispId(1)]
        INetFwProfile CurrentProfile
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport, TypeIdentifier, CompilerGenerated, Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
    public interface INetFwProfile
    {
        /// <summary>
        /// Setting this turns the firewall on or off for this profile.
        /// </summary>
        [DispId(2)]
        bool FirewallEnabled
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
            [param: In]
            set;
        }

        /// <summary>
        /// When true, the profile does not allow exceptions such as those in
        /// AuthorizedApplications.
        /// </summary>
        [DispId(3)]
        bool ExceptionsNotAllowed
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
            [param: In]
            set;
        }

        [DispId(10)]
        INetFwAuthorizedApplications AuthorizedApplications
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport, TypeIdentifier, CompilerGenerated, Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
    public interface INetFwMgr
    {
        [DispId(1)]
        INetFwPolicy LocalPolicy
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport, TypeIdentifier, Guid("644EFD52-CCF9-486C-97A2-39F352570B30"), CompilerGenerated]
    public interface INetFwAuthorizedApplications : IEnumerable
    {
        /// <summary>
        /// Add takes an INetFwAuthorizedApplication object the caller fills in, while Remove finds
        /// the entry by its image file name alone.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwAuthorizedApplication app);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        void Remove([In, MarshalAs(UnmanagedType.BStr)] string imageFileName);
        /// <summary>
        /// Dispatch id -4 is the standard COM new-enumerator member; the custom marshaler turns the
        /// returned IEnumVARIANT into an IEnumerator so the collection works with foreach.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }



    [Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050"), TypeIdentifier, CompilerGenerated, ComImport]
    public interface INetFwAuthorizedApplication
    {
        /// <summary>
        /// Strings cross the COM boundary as BSTRs in both directions.
        /// </summary>
        [DispId(1)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// The executable path; Remove on the collection matches entries by this value.
        /// </summary>
        [DispId(2)]
        string ProcessImageFileName
        {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }




}
