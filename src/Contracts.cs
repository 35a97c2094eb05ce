/*
 * Immutable records that System.Text.Json fills from a launcher response, with JsonPropertyName
 * mapping the snake_case keys to properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PeltaNia.Client.WinForms;

/// <summary>
/// CurrentView and CurrentBeViewed share the CapabilityInfo shape; Company and Devices have no
/// attribute, so their JSON keys follow the serializer's naming options.
/// </summary>
internal record LauncherResponse(
    [property: JsonPropertyName("current_device")] DeviceInfo CurrentDevice,
    [property: JsonPropertyName("current_view")] CapabilityInfo CurrentView,
    [property: JsonPropertyName("current_be_viewed")] CapabilityInfo CurrentBeViewed,
    CompanyInfo Company,
    List<RemoteDeviceInfo> Devices
);

/// <summary>
/// CurrentRustDeskId is nullable, so a device without an id deserializes with null here.
/// </summary>
internal record DeviceInfo(
    [property: JsonPropertyName("device_uuid")] string DeviceUuid,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("current_rust_desk_id")] string? CurrentRustDeskId
);

internal record CompanyInfo(string Id, string Name);

/// <summary>
/// Each membership links a company to a device by CompanyId and DeviceUuid.
/// </summary>
internal record CompanySummaryInfo(string Id, string Name, List<CompanyMembershipInfo> Memberships);

internal record CompanyMembershipInfo(
    [property: JsonPropertyName("company_id")] string CompanyId,
    [property: JsonPropertyName("device_uuid")] string DeviceUuid,
    string Status
);

/// <summary>
/// RenewDate binds to DateOnly, so the JSON value must be a date with no time part.
/// </summary>
internal record CapabilityInfo(
    [property: JsonPropertyName("device_uuid")] string DeviceUuid,
    [property: JsonPropertyName("capability_type")] string CapabilityType,
    [property: JsonPropertyName("sponsor_company_id")] string SponsorCompanyId,
    [property: JsonPropertyName("renew_date")] DateOnly RenewDate
);

internal record RemoteDeviceInfo(string DeviceUuid, string DisplayName, string? CurrentRustDeskId);
