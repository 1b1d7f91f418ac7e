namespace DalnoNo.Shared;

/// <summary>
/// Password and DisplayName default to null and Role to "member", so JSON that omits them still
/// binds to a member with no chosen password.
/// </summary>
public sealed record CreateUserRequest(string Username, string? DisplayName = null, string? Password = null, string Role = "member");

/// <summary>
/// A hub user as the admin calls return it; Role is the same free string CreateUserRequest takes.
/// </summary>
public sealed record UserInfo(long Id, string Username, string? DisplayName, string Role);

/// <summary>
/// Returns the password alongside the user, since the request may leave it null.
/// </summary>
public sealed record CreatedUser(UserInfo User, string Password);

public sealed record QuotaReportRequest(long? Limit, long? Remaining);

public sealed record QuotaReportResponse(string State, long? Limit, long Used, long? Remaining);

public sealed record ResumeSessionRequest(long? QuotaLimit = null, string? Reason = null);

public sealed record SetOwnerRequest(long? UserId);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

public sealed record ResetPasswordResponse(string Password);

public sealed record PasswordPolicyInfo(int MinLength, IReadOnlyList<string> Rules);
