/*
 * Returns the friendly names of the devices in one device category by calling COM directly through
 * the two interfaces declared here. An enumerator object is created from its class GUID and asked
 * for a moniker enumerator over the category. Each moniker is then bound to a property bag, and
 * its FriendlyName is read. Every COM object obtained is released in a finally block, innermost
 * first.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SoloCamera.Windows;

public static class CameraDevices
{
    public static string[] List()
    {
        var type = Type.GetTypeFromCLSID(new Guid("62BE5D10-60EB-11D0-BD3B-00A0C911CE86"));
        var system = Activator.CreateInstance(type!);
        try
        {
            var categoryId = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
            // Any nonzero HRESULT gives an empty array. This return comes before the inner try, so
            // no release is attempted on an enumerator that the failed call did not supply.
            if (((ICreateDevEnum)system!).CreateClassEnumerator(ref categoryId, out var enumerator, 0) != 0)
                return [];
            var names = new List<string>();
            try
            {
                var monikers = new IMoniker[1];
                // Next fills one moniker at a time and returns 0 while it supplies one; any other
                // value ends the loop.
                while (enumerator.Next(1, monikers, IntPtr.Zero) == 0)
                {
                    var bagId = new Guid("55272A00-42CB-11CE-8135-00AA004BB851");
                    // The IID passed here is the one declared on IPropertyBag below, so the
                    // returned object can be cast to it.
                    monikers[0].BindToStorage(null, null, ref bagId, out var bagObject);
                    try
                    {
                        ((IPropertyBag)bagObject).Read("FriendlyName", out object name, IntPtr.Zero);
                        names.Add(name.ToString()!);
                    }
                    finally
                    {
                        // The bag and the moniker are both released each round, even if the read
                        // or the string conversion throws.
                        Marshal.ReleaseComObject(bagObject);
                        Marshal.ReleaseComObject(monikers[0]);
                    }
                }
            }
            finally
            {
                Marshal.ReleaseComObject(enumerator);
            }
            return names.ToArray();
        }
        finally
        {
            Marshal.ReleaseComObject(system!);
        }
    }

    /// <summary>
    /// PreserveSig makes calls return the HRESULT as an int instead of throwing.
    /// </summary>
    [ComImport]
    [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator(ref Guid type, out IEnumMoniker enumerator, int flags);
    }

    /// <summary>
    /// With InterfaceIsIUnknown, calls go by vtable slot, so Read must stay ahead of Write.
    /// UnmanagedType.Struct lets the out object receive the property's VARIANT.
    /// </summary>
    [ComImport]
    [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.Struct)] out object value, IntPtr log);
        [PreserveSig]
        int Write(string name, ref object value);
    }
}
