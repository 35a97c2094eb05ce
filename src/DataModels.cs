/*
 * Request and response records for the device HTTP API. Explicit JsonPropertyName attributes fix
 * the snake_case keys on the wire. Records without attributes, such as the session and ID-update
 * types, get their key names from the naming policy of the serializer options they are sent with.
 */
using System.Text.Json.Serialization;

namespace PeltaNia.Client.WinForms;

/// <summary>
/// ConnectPassword and JoinPin default to null, so callers can register without a PIN or a preset
/// password.
/// </summary>
internal record DeviceRegistrationRequest(
    [property: JsonPropertyName("company_id")] string CompanyId,
    [property: JsonPropertyName("device_uuid")] string DeviceUuid,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("rustdesk_id")] string RustDeskId,
    [property: JsonPropertyName("connect_password")] string? ConnectPassword = null,
    [property: JsonPropertyName("join_pin")] string? JoinPin = null
);

internal record ConnectPasswordUpdate(
    [property: JsonPropertyName("connect_password")] string ConnectPassword
);

internal record DeviceActionRequest(
    [property: JsonPropertyName("device_uuid")] string DeviceUuid
);

/// <summary>
/// Registered has no attribute, so under a snake_case policy it is read from the key registered.
/// </summary>
internal record DeviceRegistrationResult(
    bool Registered,
    [property: JsonPropertyName("wrong_pin")] bool WrongPin,
    [property: JsonPropertyName("membership_status")] string? MembershipStatus,
    [property: JsonPropertyName("device_token")] string? DeviceToken,
    [property: JsonPropertyName("connect_password")] string? ConnectPassword
);

internal record ConnectPasswordResult(
    [property: JsonPropertyName("connect_password")] string? ConnectPassword
);

internal record SessionValidationRequest(string ViewerDeviceUuid, string TargetDeviceUuid, string CompanyId);

internal record SessionValidationDecision(bool Allowed, string? Reason);

internal record RustDeskIdUpdate(string? OldId, string NewId);
