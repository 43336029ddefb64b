/*
 * The Windows Installer and Authenticode calls the updater reads a package with: msi.dll for the
 * related products and a package's properties, wintrust.dll for whether its signature holds, and
 * crypt32.dll for the signature itself, whose signer and timestamps SignedCms reads.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Lanromex.Service;

internal static partial class PackageNative
{
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, char[] productCode);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern int MsiQueryProductState(string product);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiGetProductInfo(string product, string property, char[] value, ref uint length);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiOpenDatabase(string path, nint persist, out IntPtr database);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);

    [DllImport("msi.dll")]
    public static extern uint MsiViewExecute(IntPtr view, nint record);

    [DllImport("msi.dll")]
    public static extern uint MsiViewFetch(IntPtr view, out IntPtr record);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiRecordGetString(IntPtr record, uint field, char[] value, ref uint length);

    [DllImport("msi.dll")]
    public static extern uint MsiCloseHandle(IntPtr handle);

    /// <summary>WinVerifyTrust's answer for the file, with the signer's certificate and the number of its timestamps.</summary>
    public static T Verify<T>(string path, Func<int, X509Certificate2?, int, T> read)
    {
        var result = Trust(path);
        X509Certificate2? signer = null;
        var timestamps = 0;
        if (Signature(path) is { } signature)
        {
            var cms = new SignedCms();
            cms.Decode(signature);
            var info = cms.SignerInfos[0];
            signer = info.Certificate;
            // Authenticode timestamps are counter-signatures, or RFC 3161 tokens among the unsigned attributes.
            timestamps = info.CounterSignerInfos.Count
                + info.UnsignedAttributes.Cast<CryptographicAttributeObject>().Count(attribute => attribute.Oid.Value == "1.3.6.1.4.1.311.3.3.1");
        }

        return read(result, signer, timestamps);
    }

    private static int Trust(string path)
    {
        var file = new FileInfoData { Size = Marshal.SizeOf<FileInfoData>(), Path = path };
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoData>());
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, RevocationChecks = 0, UnionChoice = 1, File = filePointer, StateAction = 0 };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data);
        }
        finally
        {
            Marshal.DestroyStructure<FileInfoData>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    /// <summary>The encoded PKCS #7 signature embedded in the file, or null when it has none.</summary>
    private static byte[]? Signature(string path)
    {
        const int ObjectFile = 1, ContentPkcs7SignedEmbed = 1 << 10, FormatBinary = 1 << 1, EncodedMessage = 29;
        if (!CryptQueryObject(ObjectFile, path, ContentPkcs7SignedEmbed, FormatBinary, 0, out _, out _, out _, out var store, out var message, IntPtr.Zero))
        {
            return null;
        }

        try
        {
            uint length = 0;
            CryptMsgGetParam(message, EncodedMessage, 0, null, ref length);
            var bytes = new byte[length];
            return CryptMsgGetParam(message, EncodedMessage, 0, bytes, ref length) ? bytes : null;
        }
        finally
        {
            CryptMsgClose(message);
            CertCloseStore(store, 0);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptQueryObject(int objectType, string path, int contentTypes, int formatTypes, int flags,
        out int encoding, out int contentType, out int formatType, out IntPtr store, out IntPtr message, IntPtr context);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptMsgGetParam(IntPtr message, int parameter, int index, byte[]? data, ref uint length);

    [DllImport("crypt32.dll")]
    private static extern bool CryptMsgClose(IntPtr message);

    [DllImport("crypt32.dll")]
    private static extern bool CertCloseStore(IntPtr store, int flags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoData
    {
        public int Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }
}
