/*
 * Gives names to uint status codes: zero means no error, and the rest name failures such as a
 * missing signature or an expired certificate.
 */
namespace lannenor {
    internal enum GroupLoader : uint {
        noError = 0,
        providerUnknown = 0x800B0001,
        actionUnknown = 0x800B0002,
        subjectFormUnknown = 0x800B0003,
        subjectNotTrusted = 0x800B0004,
        noSignature = 0x800B0100,
        explicitDistrust = 0x800B0111,
        badDigest = 0x80096010,
        certificateExpired = 0x800B0101,
        otherError = 0x0800B010
    }
}
