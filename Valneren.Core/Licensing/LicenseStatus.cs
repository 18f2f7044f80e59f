/*
 * The four statuses a license can be in.
 */
namespace Valneren.Core.Licensing;

public enum LicenseStatus { Trial, Active, Locked, Expired }
