/*
 * Downloads content files for a product, decides whether an already-downloaded file may be opened,
 * and handles pause, stop, resume and deletion. DownloadFile is the entry point. Content without a
 * link gets an alert. Downloaded content goes through ValidateProduct, which runs device, user,
 * access, expiry and platform checks and then ValidateAnalytics for open and watch-time limits,
 * before OpenPage. Other content gets a new DownloadHandler registered in Holder.DownloadList and
 * started. The shared Holder collections link the methods: DownloadList holds handlers looked up
 * by content id, and PackageList holds packages saved on pause for ResumeDownload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;
using Downloader;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Core.Utils;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services;
using ObroZa.Shared.Services.Contracts;


namespace ObroZa.Client.Maui.Services;

public class MauiDownloadService : IDownloadService
{
    /// <summary>
    /// Watch-time limit in seconds, set by ValidateAnalytics. For an existing analytics record it
    /// is the content duration times the allowed watch-time multiple, so 600 s times 2.5 gives
    /// 1500. A value of zero turns off the expired-watch-time check.
    /// </summary>
    long _totalWatchTimeinSeconds;
    public long TotalWatchTimeinSeconds
    {
        get { return _totalWatchTimeinSeconds; }
        set { _totalWatchTimeinSeconds = value; }
    }
    /// <summary>
    /// Product allowance in seconds. ValidateAnalytics multiplies the serial key's total allowed
    /// duration by 3600, so 5 gives 18000. It is set only when an analytics record already exists.
    /// </summary>
    long _productTotalAllowedDuration;
    public long ProductTotalAllowedDuration
    {
        get { return _productTotalAllowedDuration; }
        set { _productTotalAllowedDuration = value; }
    }

    /// <summary>
    /// Handler last found or created by DownloadFile. It is reassigned only there, so it may belong
    /// to the content of an earlier call.
    /// </summary>
    private DownloadHandler? _handler;

    public DownloadHandler Handler
    {
        get { return _handler; }
    }


    /// <summary>
    /// Set at the start of every DownloadFile call and read by OpenPage, both validation methods
    /// and several alert helpers, so they all describe the most recent call.
    /// </summary>
    RioContentDto _selectedContent;

    public RioContentDto SelectedContent
    {
        get { return _selectedContent; }
        private set { _selectedContent = value; }
    }

    RioProductDto _selectedProduct;

    public RioProductDto SelectedProduct
    {
        get { return _selectedProduct; }
        private set { _selectedProduct = value; }
    }

    /// <summary>
    /// Services used by the checks: device queries, analytics lookups, and the stored user id and
    /// current time.
    /// </summary>
    [AutoInject] IBitDeviceCoordinator bitDeviceCoordinator;
    [AutoInject] IDataService dataService;
    [AutoInject] IStorageService storageService;

    public async Task DownloadFile(RioContentDto contentDto, RioProductDto productDto)
    {
        try
        {
            // Stored before any check, because the validation and open helpers read these
            // properties rather than taking parameters.
            SelectedContent = contentDto;
            SelectedProduct = productDto;

            if (!(string.IsNullOrEmpty(SelectedContent.DownloadUrl)))
            {
                // An already-downloaded file is never downloaded again. It is opened only when
                // every validation passes, and the method returns either way.
                if (contentDto.IsDownloadedfile)
                {
                    if (await ValidateProduct())
                    {
                        await OpenPage();
                    }
                    return;
                }

                // A busy handler for this content means a transfer is already running, so nothing
                // new starts. An idle handler is left in DownloadList and a second one is added
                // below. GetDownloadHandler then returns the earlier one.
                if (Holder.DownloadList.Count > 0)
                {
                    this._handler = GetDownloadHandler(contentDto);
                    if (this._handler is not null && this._handler.GetDownloadService.IsBusy)
                    {
                        return;
                    }
                }
            }
            else
            {
                // A null or empty link is reported on the main thread, because DisplayAlert
                // touches the UI.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // DisplayAlert is not awaited inside the lambda, so the main-thread call
                    // completes once the alert is shown, not when it is dismissed.
                    Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(contentDto.Name, "Download Failed due to missing download link", "Ok");
                });

                return;
            }

            AddItemOrUpdateExistItem(contentDto);
            // Keyed by content and product id, and added to DownloadList before starting, so
            // PauseDownload, StopDownload and ResumeDownload can find it by content id.
            this._handler = new DownloadHandler(contentDto.Id, productDto.Id);
            this._handler.GetDownloadService.DownloadStarted += Package_DownloadStarted;
            Holder.DownloadList.Add(this._handler);
            // Records the content under the selected product's id in Holder.DownloadingContents.
            AddItemToHolder(contentDto);
            // Started without await, so DownloadFile returns while the transfer continues. Errors
            // raised after this call returns do not reach the catch below.
            this._handler.DownloadFile(CreateDownloadItem(contentDto)).ConfigureAwait(false);
        }
        catch (Exception downloadException)
        {
            // Any exception from the checks or from handler setup, including a null nullable value
            // read with .Value, ends up in an error alert.
            await MainThread.InvokeOnMainThreadAsync(() => OnDownloadError(downloadException));
        }
    }

    /// <summary>
    /// FileName takes element 0 of GetFilePathAndName. OpenPage treats that element as the path and
    /// RemoveFile deletes it, so the download target and the deleted file are the same.
    /// </summary>
    private DownloadItem CreateDownloadItem(RioContentDto content)
    {
        var item = new DownloadItem()
        {
            Url = content.DownloadUrl,
            FileName = Utility.GetFilePathAndName(content.DownloadUrl)[0],
            FileType = content.Extension,
            Id = Convert.ToString(content.Id)
        };

        return item;
    }

    private void Package_DownloadStarted(object? sender, DownloadStartedEventArgs e)
    {

    }

    /// <summary>
    /// Returns the first handler whose content id matches, or null when none is registered.
    /// StopDownload tests for that null.
    /// </summary>
    public DownloadHandler GetDownloadHandler(RioContentDto content)
    {
        if (Holder.DownloadList.Any(s => s.GetContentId == content.Id))
        {
            return Holder.DownloadList.Where(s => s.GetContentId == content.Id).First();
        }
        else
        {
            return null;
        }
    }

    private void AddItemToHolder(RioContentDto content)
    {
        // Looks up the list for SelectedProduct.Id, not the content's own ProductId, and creates
        // an empty one if none exists. If TryAdd reports the key already present, nothing is
        // added. Repeated calls add the same content again, because there is no duplicate check.
        if (!Holder.DownloadingContents.TryGetValue(SelectedProduct.Id, out var extractedContent) && !Holder.DownloadingContents.TryAdd(SelectedProduct.Id, extractedContent = new List<RioContentDto>()))
        {
            return;
        }
        extractedContent.Add(content);
    }

    private void AddItemOrUpdateExistItem(RioContentDto content)
    {
    }

    private async Task OpenPage()
    {
        // Only null is checked here. An empty link is already stopped earlier in DownloadFile.
        if (SelectedContent.DownloadUrl == null)
        {
            await MainThread.InvokeOnMainThreadAsync(OnDownloadUrlMissing);
            return;
        }

        // Element 0 is used as the path and element 1 as the name, matching CreateDownloadItem and
        // RemoveFile.
        var filePathAndName = Utility.GetFilePathAndName(SelectedContent.DownloadUrl);
        var fileName = filePathAndName[1];
        var filePath = filePathAndName[0];
        var request = new ShowPageRequest
        {
            FilePath = filePath,
            Content = SelectedContent,
            Product = SelectedProduct
        };
        // Lower-cased so the file-name comparison ignores case. The content's Extension is also
        // lower-cased before its own comparison.
        var extension = Path.GetExtension(fileName).ToLower();

        // DownloadFile calls this only for downloaded content, so this branch is taken on that
        // path. Each file kind accepts just two content extensions, and any other gets an alert.
        if (SelectedContent.IsDownloadedfile)
        {
            if (extension == "media-extension")
            {
                var contentExtension = SelectedContent.Extension.ToLower();
                if (!(contentExtension == "media-type-a" || contentExtension == "media-type-b"))
                {
                    await MainThread.InvokeOnMainThreadAsync(OnMediaNotSupported);
                }
            }
            else if (extension == "document-extension")
            {
                var contentExtension = SelectedContent.Extension.ToLower();
                if (!(contentExtension == "document-type-a" || contentExtension == "document-type-b"))
                {
                    // The alert for a document-kind mismatch is OnPDFOrEbook, which tells the user
                    // there are no more opens.
                    await MainThread.InvokeOnMainThreadAsync(OnPDFOrEbook);
                }
            }
        }
    }

    /// <summary>
    /// Fetches the analytics record and the detail record for this content, product, user and
    /// activation. A missing detail record is replaced by a zeroed one. A missing analytics record
    /// counts as first use and passes. Otherwise the checks run in order: clock in the future, open
    /// balance, watch-time limit, then product credit. The first failure alerts and returns false.
    /// </summary>
    private async Task<bool> ValidateAnalytics()
    {
        ContentValidationTrackingModel trackingModel;

        // The stored user id is read again and converted for each lookup and new record.
        var analytics = await dataService.GetAnalytics21ById(Convert.ToInt32(SelectedContent.Id), SelectedContent.ProductId, Convert.ToInt32(await this.storageService.GetItem(name: AppConstants.ItemUserId)), SelectedProduct.Id);
        var analyticsDetails = await dataService.GetAnalyticsDetailsById(Convert.ToInt32(SelectedContent.Id), SelectedContent.ProductId, Convert.ToInt32(await this.storageService.GetItem(name: AppConstants.ItemUserId)), SelectedProduct.Id);

        if (analyticsDetails == null)
        {
            analyticsDetails = new AnalyticsDetails21
            {
                ContentId = Convert.ToInt32(SelectedContent.Id),
                ProductId = SelectedContent.ProductId,
                TenantId = Convert.ToInt32(SelectedProduct.TenantId),
                ActivationId = SelectedProduct.Id,
                UserId = Convert.ToInt32(await this.storageService.GetItem(name: AppConstants.ItemUserId)),
                OpensDetails = 0,
                WatchTimeInSecondsDetails = 0,
                StartDateTimeDetails = DateTimeOffset.Now,
                EndDateTimeDetails = DateTimeOffset.Now
            };
        }

        //first use of the content
        if (analytics == null)
        {
            // First use: a record with all counters at zero is built. No limit check runs, so the
            // content may open.
            analytics = new Analytics21
            {
                ContentId = SelectedContent.Id.Value,
                ProductId = SelectedContent.ProductId,
                TenantId = SelectedProduct.TenantId.Value,
                ActivationId = SelectedProduct.Id,
                LastPlayedAt = DateTimeOffset.Now,
                UserId = Convert.ToInt32(await this.storageService.GetItem(name: AppConstants.ItemUserId)),
                ConsumedOpens = 0,
                ConsumedWatchTime = 0,
                AdditionalOpens = 0,
                AdditionalWatchTime = 0
            };

            // On first use, the limit comes from the content's own total rather than from duration
            // times the multiple.
            TotalWatchTimeinSeconds = SelectedContent.TotalWatchTimeInSeconds;
            var watchTimeDebit = await dataService.WatchTimeInSecondsDebitForProductByActivationId(SelectedProduct.Id);
            trackingModel = new ContentValidationTrackingModel(SelectedProduct.SerialKeyOpens.Value, analytics.AdditionalOpens, analytics.ConsumedOpens, analyticsDetails.OpensDetails, SelectedProduct.SerialKeyWatchTime.Value, analytics.AdditionalWatchTime, SelectedContent.DurationInSeconds, analytics.ConsumedWatchTime, analyticsDetails.WatchTimeInSecondsDetails, Convert.ToInt32(SelectedProduct.SerialKeyTotalAllowedDuration), watchTimeDebit, Convert.ToInt32(SelectedProduct.SerialKeyEWatchTimeType));

            return true;
        }

        // Ties the fetched record to the current activation before the tracking model reads it.
        analytics.ActivationId = SelectedProduct.Id;
        int totalAllowedDuration = Convert.ToInt32(SelectedProduct.SerialKeyTotalAllowedDuration);
        // Example: a total allowed duration of 2 hours gives 7200 seconds.
        ProductTotalAllowedDuration = totalAllowedDuration * 3600;
        var productWatchTimeDebit = await dataService.WatchTimeInSecondsDebitForProductByActivationId(SelectedProduct.Id);

        // Built from the serial key limits, the additional and consumed totals, the detail counts
        // and the product's watch-time debit. OpensBalanceTotal and the credit values used below
        // come from this model.
        trackingModel = new ContentValidationTrackingModel(Convert.ToInt32(SelectedProduct.SerialKeyOpens), analytics.AdditionalOpens, analytics.ConsumedOpens, analyticsDetails.OpensDetails, Convert.ToInt32(SelectedProduct.SerialKeyWatchTime), analytics.AdditionalWatchTime, SelectedContent.DurationInSeconds, analytics.ConsumedWatchTime, analyticsDetails.WatchTimeInSecondsDetails, Convert.ToInt32(SelectedProduct.SerialKeyTotalAllowedDuration), productWatchTimeDebit, Convert.ToInt32(SelectedProduct.SerialKeyEWatchTimeType));

        float totalWatchTime;
        // Additional watch time raises the multiple, so a serial key value of 2 plus an addition
        // of 1 gives 3. Otherwise the serial key value is used alone.
        if (analytics.AdditionalWatchTime > 0)
        {
            totalWatchTime = SelectedProduct.SerialKeyWatchTime.Value + analytics.AdditionalWatchTime;
        }
        else
        {
            totalWatchTime = Convert.ToInt32(SelectedProduct.SerialKeyWatchTime);
        }
        // Example: a 600-second content with a multiple of 3 gives 1800. The cast drops any
        // fraction.
        TotalWatchTimeinSeconds = (int)(SelectedContent.DurationInSeconds * totalWatchTime);

        //the last play lies in the future, the device clock was changed
        if (analytics.LastPlayedAt > DateTimeOffset.Now)
        {
            await MainThread.InvokeOnMainThreadAsync(OnLastPlayedInFuture);
            return false;
        }

        // A remaining balance of zero or less blocks the open. This is checked before any counter
        // changes.
        if (trackingModel.OpensBalanceTotal <= 0)
        {
            await MainThread.InvokeOnMainThreadAsync(() => OnTotalBalanceValidityExceeded(trackingModel));
            return false;
        }

        // For the four listed extensions only the last-played time changes. Any other content also
        // counts one open in the detail record. This method makes no call to store either change.
        if (SelectedContent.Extension == "untracked-type-a" || SelectedContent.Extension == "untracked-type-b" || SelectedContent.Extension == "untracked-type-c" || SelectedContent.Extension == "untracked-type-d")
        {
            analytics.LastPlayedAt = DateTimeOffset.Now;
        }
        else
        {
            analyticsDetails.OpensDetails = analyticsDetails.OpensDetails + 1;
            analytics.LastPlayedAt = DateTimeOffset.Now;
        }

        // Example: a limit of 1800 with 1900 seconds consumed expires. A limit of 0 skips this
        // check.
        if (analytics.ConsumedWatchTime > TotalWatchTimeinSeconds && TotalWatchTimeinSeconds != 0)
        {
            await MainThread.InvokeOnMainThreadAsync(OnWatchTimeExpired);
            return false;
        }

        // Applies only when the product has a positive credit in hours. It then compares consumed
        // seconds with the credit in seconds.
        if (trackingModel.WatchTimeInHoursCreditForProduct > 0 && analytics.ConsumedWatchTime > trackingModel.WatchTimeInSecondsCreditForProduct)
        {
            await MainThread.InvokeOnMainThreadAsync(CreditBalanceAllowedWatchTimeExceeded);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs its checks in a fixed order, and the first that fails shows an alert and returns false.
    /// The order is: virtual machine, IsExpired flag, device key, second screen, user, access list,
    /// end date against the stored time, device key again, then platform. Passing all of them
    /// defers to ValidateAnalytics.
    /// </summary>
    private async Task<bool> ValidateProduct()
    {
        var isRunningOnVirtualMachine = await bitDeviceCoordinator.IsRunningOnVirtualEnvironment();

        if (isRunningOnVirtualMachine)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Security breach", "You can't use this product with the virtual mahine, you are violating the license agreement", "OK");
                return;
            });
            return false;
        }

        if (SelectedProduct.IsExpired)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Account expired", "Product has expired", "OK");
                return;
            });
            return false;
        }

        if (SelectedProduct.DeviceKey != AppConstants.DeviceKey)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Security breach", "This product is locked for another device\ncontact your agency", "OK");
                return;
            });
            return false;
        }

        // A null SerialKeyAllowSecondScreen throws here, and DownloadFile's catch shows the
        // message. The screen count is queried only when a second screen is disallowed.
        if (!SelectedProduct.SerialKeyAllowSecondScreen.Value)
        {
            var screenCount = await bitDeviceCoordinator.GetActiveScreens();

            if (screenCount > 1)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("You have multiple screen", "you have multiple screen, you cannot use this product.", "OK");
                    return;
                });
                return false;
            }
        }

        //The product must belong to the signed-in user
        if (SelectedProduct.UserId != Convert.ToInt32(await this.storageService.GetItem(name: AppConstants.ItemUserId)))
        {
            await MainThread.InvokeOnMainThreadAsync(OnWrongUser);

            return false;
        }

        //If the content is not accessible
        if (SelectedProduct.SerialKeyAccessStatus == 2)
        {
            // With access status 2, the content id must appear in SerialKeyItems.
            var contentIds = SelectedProduct.SerialKeyItems;
            if (!contentIds.Contains(SelectedContent.Id.Value))
            {
                await MainThread.InvokeOnMainThreadAsync(OnContentNotFound);

                return false;
            }
        }

        //if product is expired
        DateTimeOffset? currentTime = DateTimeOffset.Parse(await this.storageService.GetItem(name: AppConstants.ItemCurrentTime));
        // A null ValidTo means the product has no end date.
        if (SelectedProduct.ValidTo != null && SelectedProduct.ValidTo < currentTime)
        {
            await MainThread.InvokeOnMainThreadAsync(OnAccountExpired);

            return false;
        }

        //if the product has no device key
        if (SelectedProduct.DeviceKey == null)
        {
            await MainThread.InvokeOnMainThreadAsync(OnInvalidDevice);

            return false;
        }
        //if the product's device key differs from this device
        else if (SelectedProduct.DeviceKey != AppConstants.DeviceKey)
        {
            await MainThread.InvokeOnMainThreadAsync(OnWrongDevice);

            return false;

        }

        // check the platform
        var allowedDevicesStr = SelectedProduct.SerialKeyAllowedDevices;
        // Entries are matched exactly and are not trimmed. A list such as "Android, iOS" yields "
        // iOS", which does not match "iOS".
        var allowedDevicesStrArray = allowedDevicesStr.Split(',');

        // If the list holds the WinUI platform name, every platform branch below is skipped on any
        // device.
        if (allowedDevicesStrArray.Contains(DevicePlatform.WinUI.ToString()))
        {
            return await ValidateAnalytics();
        }

        if (DeviceInfo.Current.Platform == DevicePlatform.Android && !allowedDevicesStrArray.Contains(DevicePlatform.Android.ToString()))
        {
            await MainThread.InvokeOnMainThreadAsync(OnWrongPlatform);
            return false;
        }
        else if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
        {

            // The laptop query runs only on Windows.
            var isLaptop = await bitDeviceCoordinator.IsRunningOnLaptop();
            if (!allowedDevicesStrArray.Contains("Desktop") && !isLaptop ||
           !allowedDevicesStrArray.Contains("Laptop"))
            {
                await MainThread.InvokeOnMainThreadAsync(OnWrongPlatform);
                return false;
            }
        }
        else if (DeviceInfo.Current.Platform == DevicePlatform.iOS && !allowedDevicesStrArray.Contains("iOS"))
        {
            await MainThread.InvokeOnMainThreadAsync(OnWrongPlatform);
            return false;
        }

        // only Mac
        else if ((DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst || DeviceInfo.Current.Platform == DevicePlatform.macOS) && !allowedDevicesStrArray.Contains("Mac"))
        {
            await MainThread.InvokeOnMainThreadAsync(OnWrongPlatform);
            return false;
        }

        // Platforms with no branch above, and allowed platforms, reach the analytics check.
        return await ValidateAnalytics();
    }

    /// <summary>
    /// The alert helpers are async void and are passed to InvokeOnMainThreadAsync as plain actions.
    /// The caller's await therefore finishes once the alert is shown, not when the user dismisses
    /// it.
    /// </summary>
    async void OnTotalBalanceValidityExceeded(ContentValidationTrackingModel trackingModel)
    {
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(trackingModel.OpensBalanceTotalTitle, trackingModel.OpensBalanceTotalMessage, "Ok");
    }

    async void OnDownloadUrlMissing()
    {
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Sorry", "Download link is missing for this content", "Ok");
    }

    async void OnMediaNotSupported()
    {
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Unsupported file", "This media file can't be played", "Ok");
    }

    /// <summary>
    /// Shown by OpenPage when a document-kind file has a content extension outside its two allowed
    /// values.
    /// </summary>
    async void OnPDFOrEbook()
    {
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("No More Opens", "No More opens", "Ok");
    }

    async void OnLastPlayedInFuture()
    {
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Invalid date and time", "The date and time of your device is incorrect, correct it and try again", "Ok");
    }

    async void OnWatchTimeExpired()
    {
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Watch time expired", "Your watch time for this content has expired", "Ok");
    }

    async void CreditBalanceAllowedWatchTimeExceeded()
    {
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Watch time exceeded", "You have used all the watch time credited for this product", "Ok");
    }

    async void OnWrongUser()
    {
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Invalid User", $"This product {SelectedProduct.ProductTitle} ({SelectedProduct.ProductCode}) is registered to another user, Contact your agency", "Ok");
    }

    async void OnWrongDevice()
    {
        // Shows SerialKeySysInfo, the device information stored on the product.
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Invalid Device", $"This product set for the device Id been {SelectedProduct.SerialKeySysInfo}, Contact your agency", "Ok");
    }

    async void OnContentNotFound()
    {
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Content Not Accessible", $"This content {SelectedContent.Id} is not avaible for this product, Contact your agency", "Ok");
    }

    async void OnAccountExpired()
    {
        // Shows the product's ValidTo in its default string form.
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Account expired", $"Product {SelectedProduct.Name} has expired on {SelectedProduct.ValidTo}", "Ok");
    }

    async void OnInvalidDevice()
    {
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Security breach", "It might be deleted form the cloud, contact your agency", "Ok");
    }

    async void OnWrongPlatform()
    {
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Security breach", "This product is locked for other devices, contact your agency", "Ok");
    }

    async void OnDownloadError(Exception exception)
    {
        // Only the exception message is shown. Its type and stack are not.
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Error", exception.Message, "Ok");
    }

    /// <summary>
    /// On the first call this pauses and cancels the download, stores its package in
    /// Holder.PackageList for ResumeDownload in place of any earlier one, and marks the content
    /// paused. When the content is already paused, this only drops its handler from the download list.
    /// </summary>
    public async Task PauseDownload(RioContentDto contentDto)
    {
        try
        {
            // Null when nothing is registered for this content. In that case the unpaused branch
            // throws on handler access, and the catch shows an error alert.
            var handler = this.GetDownloadHandler(contentDto);
            if (!contentDto.IsPaused)
            {
                var downloadService = handler.GetDownloadService;
                downloadService.Pause();
                // The package is read after cancelling, so what is saved is the state the service
                // holds once stopped.
                await downloadService.CancelTaskAsync();
                // Removing first keeps at most one saved package per content id.
                Holder.PackageList.RemoveAll(p => p.Id.Equals(contentDto.Id));
                Holder.PackageList.Add(handler.GetDownloadService.Package);
                // Copies the package's saved progress so the UI shows where the download paused.
                contentDto.DownloadPercentage = handler.GetDownloadService.Package.SaveProgress;
                contentDto.DownloadStatus = Downloader.DownloadStatus.Paused.ToString();
                contentDto.IsPaused = true;
            }
            else if (handler is not null)
            {
                Holder.DownloadList.Remove(handler);
            }
        }
        catch (Exception pauseException)
        {
            await MainThread.InvokeOnMainThreadAsync(() => OnDownloadError(pauseException));
        }
    }

    /// <summary>
    /// Cancels any running download, drops its handler and saved package, then waits two seconds
    /// before clearing the content state and deleting the file. The deletion is started without
    /// being awaited.
    /// </summary>
    public async Task StopDownload(RioContentDto contentDto)
    {
        // Cancelling only applies when a handler exists, but the saved package is cleared in every
        // case.
        var handler = this.GetDownloadHandler(contentDto);
        if (handler is not null)
        {
            var downloadService = handler.GetDownloadService;
            downloadService.Pause();
            await downloadService.CancelTaskAsync();
            Holder.DownloadList.Remove(handler);
        }
        // Without a saved package, a later ResumeDownload deletes the file and restarts from zero.
        Holder.PackageList.RemoveAll(p => p.Id.Equals(contentDto.Id));
        contentDto.DownloadStatus = "Stopped";
        // The continuation runs after the two-second delay and starts RemoveFile without awaiting
        // its task. Awaiting ContinueWith waits only for that continuation.
        await Task.Delay(2000).ContinueWith(RemoveFileOnDelay);
        void RemoveFileOnDelay(Task task)
        {
            _ = this.RemoveFile(contentDto);
        };
    }

    public Task RemoveFile(RioContentDto content)
    {
        // State is reset before deleting, so the content shows as not downloaded even when
        // deletion fails.
        content.IsDownloadedfile = false;
        content.DownloadPercentage = 0;
        content.ProgressVisibility = false;
        content.DownloadStatus = "";
        string filePath = Utility.GetFilePathAndName(content.DownloadUrl)[0];
        try
        {
            // A failed deletion is swallowed, and the method still completes normally.
            if (File.Exists(filePath)) { File.Delete(filePath); }
        }
        catch (Exception ex)
        {
        }
        // All the work runs synchronously, so the returned task is already complete.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces any existing handler for this content. With a saved package a fresh handler continues
    /// from it, without being awaited. Without one, any partial file is deleted and the download
    /// starts over through DownloadFile, which registers its own handler.
    /// </summary>
    public async Task ResumeDownload(RioContentDto contentDto, RioProductDto productDto)
    {
        // A fresh handler is always used. Its item is built from the same URL, so it targets the
        // same file.
        var handler = new DownloadHandler(contentDto.Id, productDto.Id);
        handler.DownloadItem = CreateDownloadItem(contentDto);

        // Looks up the package saved for this content id.
        var package = Holder.PackageList.Where(p => p.Id.Equals(contentDto.Id)).Any()
            ? Holder.PackageList.Where(p => p.Id.Equals(contentDto.Id)).First()
            : null;

        AddItemOrUpdateExistItem(contentDto);

        // Find returns the first matching handler, so only one existing entry is removed per call.
        if (Holder.DownloadList.Any(s => s.GetContentId == contentDto.Id))
        {
            Holder.DownloadList.Remove(Holder.DownloadList.Find(s => s.GetContentId == contentDto.Id));
        }
        Holder.DownloadList.Add(handler);

        // With a saved package, the transfer continues from it using this handler's cancellation
        // token. The call is not awaited, so the method returns at once.
        if (package is not null)
        {
            handler.GetDownloadService.DownloadFileTaskAsync(package, handler.GetCancellationToken.Token);
            return;
        }

        // Without a package, the new handler is dropped and the partial file deleted. RemoveFile
        // clears IsDownloadedfile, so DownloadFile treats the content as new and registers its own
        // handler.
        Holder.DownloadList.Remove(handler);
        await RemoveFile(contentDto);
        await DownloadFile(contentDto, productDto);
    }

    /// <summary>
    /// Returns the handler last set by DownloadFile. It is null before any download starts and may
    /// refer to another content.
    /// </summary>
    public DownloadHandler GetDownloadHandler()
    {
        return this._handler;
    }
}
