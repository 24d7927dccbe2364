#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ControlPlane.Contracts.V1 {

  #region Enums
  /// <summary>
  /// Registration error codes.
  /// </summary>
  public enum RegistrationErrorCode {
    /// <summary>
    /// Zero is the proto3 default, so an unset field reads back as Unspecified, and a singular
    /// field holding zero is not written to the wire at all.
    /// </summary>
    [pbr::OriginalName("REGISTRATION_ERROR_CODE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("REGISTRATION_ERROR_CODE_INVALID_REQUEST")] InvalidRequest = 1,
    [pbr::OriginalName("REGISTRATION_ERROR_CODE_CHALLENGE_EXPIRED")] ChallengeExpired = 2,
    [pbr::OriginalName("REGISTRATION_ERROR_CODE_SIGNATURE_INVALID")] SignatureInvalid = 3,
    [pbr::OriginalName("REGISTRATION_ERROR_CODE_INTERNAL_ERROR")] InternalError = 4,
  }

  /// <summary>
  /// Per-request login failure reasons.
  /// </summary>
  public enum LoginErrorCode {
    /// <summary>
    /// Only the numbers are stored in encoded messages, so renumbering a member makes
    /// already-encoded messages decode to a different reason. For example, an encoded 5 would stop
    /// meaning InvalidAuthKey.
    /// </summary>
    [pbr::OriginalName("LOGIN_ERROR_CODE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("LOGIN_ERROR_CODE_INVALID_REQUEST")] InvalidRequest = 1,
    [pbr::OriginalName("LOGIN_ERROR_CODE_DEVICE_NOT_FOUND")] DeviceNotFound = 2,
    [pbr::OriginalName("LOGIN_ERROR_CODE_CHALLENGE_EXPIRED")] ChallengeExpired = 3,
    [pbr::OriginalName("LOGIN_ERROR_CODE_SIGNATURE_INVALID")] SignatureInvalid = 4,
    [pbr::OriginalName("LOGIN_ERROR_CODE_INVALID_AUTH_KEY")] InvalidAuthKey = 5,
    [pbr::OriginalName("LOGIN_ERROR_CODE_AUTH_KEY_REVOKED")] AuthKeyRevoked = 6,
    [pbr::OriginalName("LOGIN_ERROR_CODE_AUTH_KEY_EXPIRED")] AuthKeyExpired = 7,
    [pbr::OriginalName("LOGIN_ERROR_CODE_AUTH_KEY_EXHAUSTED")] AuthKeyExhausted = 8,
    [pbr::OriginalName("LOGIN_ERROR_CODE_INTERNAL_ERROR")] InternalError = 9,
    [pbr::OriginalName("LOGIN_ERROR_CODE_AMBIGUOUS_NETWORK")] AmbiguousNetwork = 10,
    [pbr::OriginalName("LOGIN_ERROR_CODE_NETWORK_NOT_FOUND")] NetworkNotFound = 11,
    [pbr::OriginalName("LOGIN_ERROR_CODE_MEMBERSHIP_PENDING")] MembershipPending = 12,
  }

  /// <summary>
  /// Per-record membership state.
  /// </summary>
  public enum MembershipCertificateStatus {
    /// <summary>
    /// Unspecified (0) is what an absent status reads as, which keeps it distinct from a real
    /// outcome such as NotMember (5).
    /// </summary>
    [pbr::OriginalName("MEMBERSHIP_CERTIFICATE_STATUS_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("MEMBERSHIP_CERTIFICATE_STATUS_ISSUED")] Issued = 1,
    [pbr::OriginalName("MEMBERSHIP_CERTIFICATE_STATUS_PENDING_AUTH")] PendingAuth = 2,
    [pbr::OriginalName("MEMBERSHIP_CERTIFICATE_STATUS_DENIED")] Denied = 3,
    [pbr::OriginalName("MEMBERSHIP_CERTIFICATE_STATUS_REVOKED")] Revoked = 4,
    [pbr::OriginalName("MEMBERSHIP_CERTIFICATE_STATUS_NOT_MEMBER")] NotMember = 5,
    /// <summary>
    /// A received number with no member here is kept as the raw integer cast to this enum, so a
    /// switch over it needs a default branch.
    /// </summary>
    [pbr::OriginalName("MEMBERSHIP_CERTIFICATE_STATUS_NETWORK_NOT_FOUND")] NetworkNotFound = 6,
  }

  /// <summary>
  /// Lifecycle for a login link.
  /// </summary>
  public enum LoginLinkStatus {
    [pbr::OriginalName("LOGIN_LINK_STATUS_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("LOGIN_LINK_STATUS_PENDING")] Pending = 1,
    [pbr::OriginalName("LOGIN_LINK_STATUS_COMPLETED")] Completed = 2,
    [pbr::OriginalName("LOGIN_LINK_STATUS_EXPIRED")] Expired = 3,
    /// <summary>
    /// Unknown (4) is an explicit status that a sender sets, unlike Unspecified (0), which is what
    /// an absent field yields.
    /// </summary>
    [pbr::OriginalName("LOGIN_LINK_STATUS_UNKNOWN")] Unknown = 4,
  }

  #endregion
}

#endregion Designer generated code
