/*
 * Four license states numbered 1 to 4; PackageSite passes onlineLicenseOk along with a logged
 * error message.
 */
namespace lannenor {
    internal enum TreeNodeStack {
        onlineLicenseOk=1,
        acquireSucceed=2,
        installationDeactivated=3,
        offlineLicenseOk=4
    }
}
