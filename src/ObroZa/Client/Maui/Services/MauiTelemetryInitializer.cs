/*
 * Stamps each telemetry item with a session id, whether this is the first launch ever, and the
 * device platform, manufacturer, model and app version.
 */
using System;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Maui.ApplicationModel;

namespace ObroZa.Client.Maui.Services;

public class MauiTelemetryInitializer : ITelemetryInitializer
{
    /// <summary>
    /// Generated once when the initializer is created, so every item stamped by this instance
    /// shares it.
    /// </summary>
    private readonly string sessionId = Guid.NewGuid().ToString();

    private string SessionId => sessionId;

    public void Initialize(ITelemetry telemetry)
    {
        telemetry.Context.Session.Id = SessionId;
        telemetry.Context.Session.IsFirst = VersionTracking.IsFirstLaunchEver;
        telemetry.Context.Device.OperatingSystem = DeviceInfo.Current.Platform.ToString();
        telemetry.Context.Device.OemName = DeviceInfo.Current.Manufacturer;
        telemetry.Context.Device.Model = DeviceInfo.Current.Model;
        telemetry.Context.Component.Version = AppInfo.Current.VersionString;
    }
}
