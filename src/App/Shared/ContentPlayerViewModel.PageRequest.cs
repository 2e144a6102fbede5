/*
 * Reacts to a new page request by checking that the product is not expired, loading or creating
 * the opens counters and a fresh usage log for the content, and refusing to open when the
 * remaining opens balance is zero or below. When opening is allowed, it resolves the player URL,
 * counts one more open, stamps end times and saves both the details and the log through the data
 * service. The Analytics, AnalyticsDetails, AnalyticsLog and ValidationTracking properties it
 * fills are shared with the rest of the view model. The device security call runs last, and only
 * on paths that do not return early.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;
using System;

namespace App.Shared;

public partial class ContentPlayerViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit-generated PageRequest setter calls this after the value changes; a null request
    /// skips every check and goes straight to the security call.
    /// </summary>
    async partial void OnPageRequestChanged(ShowPageRequest request)
    {
        try
        {
            if(request != null)
            {
                // An expired product shows an alert naming it and stops before any analytics are
                // read or written, and before SetSecure runs.
                if(request.Product.IsExpired == true)
                {
                    var messageContent = string.Format(ResourceStrings.LookupText(35574), request.Product.Name);
                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(ResourceStrings.LookupText(35636), messageContent, ResourceStrings.LookupText(35942));
                    return;
                }

                // Convert.ToInt32 throws on a non-numeric id or stored user id, and the outer
                // catch then ends the handler with no alert; a null stored user id converts to 0.
                int contentId = Convert.ToInt32(request.Content.Id);
                int productId = request.Content.ProductId;
                string userId = await storageService.GetItem(ResourceStrings.LookupText(35939));
                Analytics = await dataService.GetAnalytics21ById(contentId, productId, Convert.ToInt32(userId), request.Product.Id);
                // A missing record becomes an empty Analytics21 so its open counts can be read
                // below without null checks.
                if (Analytics == null)
                {
                    Analytics = new Analytics21();
                }
                contentId = Convert.ToInt32(request.Content.Id);
                productId = request.Content.ProductId;
                userId = await storageService.GetItem(ResourceStrings.LookupText(35939));
                AnalyticsDetails = await dataService.GetAnalyticsDetailsById(contentId, productId, Convert.ToInt32(userId), request.Product.Id);
                // With no stored details, a new record is built for this activation, product,
                // content and tenant, with zero opens and a start time of now; SyncId stays empty.
                if (AnalyticsDetails == null)
                {
                    AnalyticsDetails21? analyticsDetails = new AnalyticsDetails21
                    {
                        SyncId = Guid.Empty,
                        ActivationId = request.Product.Id,
                        ProductId = request.Content.ProductId,
                        ContentId = Convert.ToInt32(request.Content.Id),
                        TenantId = Convert.ToInt32(request.Product.TenantId)
                    };
                    string detailsUserId = await storageService.GetItem(ResourceStrings.LookupText(35939));
                    analyticsDetails.UserId = Convert.ToInt32(detailsUserId);
                    analyticsDetails.OpensDetails = 0;
                    analyticsDetails.WatchTimeInSecondsDetails = 0;
                    analyticsDetails.StartDateTimeDetails = DateTimeOffset.Now;
                    AnalyticsDetails = analyticsDetails;
                }
                string platform = DeviceInfo.Platform.ToString();
                bool isLaptop = await deviceService.IsRunningOnLaptop();

                // The device category depends only on the laptop check; it is not assigned to the
                // log.
                string deviceCategory = isLaptop == true ? ResourceStrings.LookupText(36049) : ResourceStrings.LookupText(35960);
                // Each request gets a new log entry, marked unsynced, starting now and tagged with
                // device name, idiom and platform.
                AnalyticsLog21 analyticsLog = new AnalyticsLog21();
                analyticsLog.ActivationId = request.Product.Id;
                analyticsLog.ProductId = request.Content.ProductId;
                analyticsLog.ContentId = Convert.ToInt32(request.Content.Id);
                analyticsLog.SyncId = Guid.Empty;
                analyticsLog.TenantId = Convert.ToInt32(request.Product.TenantId);
                analyticsLog.Sync = false;
                analyticsLog.StartedAt = DateTimeOffset.Now;
                analyticsLog.ContentKey = request.Content.ContentKey;
                string logUserId = await storageService.GetItem(ResourceStrings.LookupText(35939));
                analyticsLog.UserId = Convert.ToInt32(logUserId);
                analyticsLog.PublicIpAddress = ResourceStrings.LookupText(36018);
                analyticsLog.DeviceName = DeviceInfo.Name;
                analyticsLog.DeviceIdeom = DeviceInfo.Idiom.ToString();
                analyticsLog.DeviceType = platform;
                // The balance combines the product's serial-key opens with the additional and
                // consumed opens and the opens already counted in the details.
                ValidationTracking = new ContentValidationTrackingModel(Convert.ToInt32(request.Product.SerialKeyOpens), Analytics.AdditionalOpens, Analytics.ConsumedOpens, AnalyticsDetails.OpensDetails);
                AnalyticsLog = analyticsLog;
                // At a balance of zero or below, the tracking model supplies the alert title and
                // message, and nothing is saved.
                if(ValidationTracking.OpensBalanceTotal <= 0)
                {
                    await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(ValidationTracking.OpensBalanceTotalTitle, ValidationTracking.OpensBalanceTotalMessage, ResourceStrings.LookupText(35942));
                    return;
                }
                else
                {
                    Url = await filePlayerService.GetHtmlUri(request.FilePath, containerService);
                    // The open is counted only after the URL is resolved, so an exception from
                    // GetHtmlUri records no open; a newly built details record goes from 0 to 1
                    // here.
                    AnalyticsDetails.OpensDetails = AnalyticsDetails.OpensDetails + 1;
                    AnalyticsDetails.EndDateTimeDetails = DateTimeOffset.Now;
                    await dataService.SaveAnalyticsDetails(AnalyticsDetails);
                    AnalyticsLog.EndedAt = DateTimeOffset.Now;
                    // Details are saved before the log, and each end time is set just before its
                    // own save.
                    await dataService.SaveAnalyticsLog(AnalyticsLog);
                }
            }
            await deviceService.SetSecure(ResourceStrings.LookupText(118));
        }
        catch(Exception)
        {
        }
    }
}
