// Written from DefaultMail.cs (the declarations were missing): the Windows shell's
// IApplicationAssociationRegistration COM interface (shobjidl.h) with the one method DefaultMail
// calls, its coclass and the two enums of that call.
using System.Runtime.InteropServices;

namespace CysaTia
{
    public enum ASSOCIATIONTYPE
    {
        AT_FILEEXTENSION = 0,
        AT_URLPROTOCOL = 1,
        AT_STARTMENUCLIENT = 2
    }

    public enum ASSOCIATIONLEVEL
    {
        AL_EFFECTIVE = 1
    }

    /// <summary>
    /// QueryCurrentDefault is the first method of the interface, so the vtable needs no other
    /// entries before it. A failing HRESULT is thrown as an exception, which DefaultMail catches.
    /// </summary>
    [ComImport]
    [Guid("4e530b0a-e611-4c77-a3ac-9031d022281b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IApplicationAssociationRegistration
    {
        void QueryCurrentDefault([MarshalAs(UnmanagedType.LPWStr)] string pszQuery,
                                 ASSOCIATIONTYPE atQueryType,
                                 ASSOCIATIONLEVEL alQueryLevel,
                                 [MarshalAs(UnmanagedType.LPWStr)] out string ppszAssociation);
    }

    [ComImport]
    [Guid("591209c7-767b-42b2-9fba-44ee4615f2c7")]
    public class ApplicationAssociationRegistration
    {
    }
}
