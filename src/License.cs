/*
 * Declares contracts for license requests, editors with unsaved drafts, and asynchronous checking
 * of a QR connection token.
 */
using System.Threading.Tasks;

namespace TalvoVex.Native {
    internal interface ILicenseTransport { Task<LicenseState> Send(string action, string key, string installationId); }
    internal interface IDraftEditor { string DraftName { get; } bool HasUnsavedChanges { get; } bool TrySaveChanges(); }
    internal interface IQrConnection { Task<bool> Check(string token); }
}
