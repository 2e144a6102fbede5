/*
 * Checks the exam page, the two meeting pages and the two encryption helpers. Exam and OpenExam
 * build an exam whose attempts carry chosen statuses, reset the app, publish the exam and wait
 * until McqWebPage is on top, so each exam test starts from a fresh navigation stack. The exam
 * tests read the address the page model builds from the stored access token and record id, and
 * drive the web view's navigation to reach the report address. The meeting tests check what
 * reaches the Blazor root component and the WebKit navigation policy. CryptoTests round-trips
 * CryptoHelper and BCCrypt.
 */
using App.Shared;
using Microsoft.AspNetCore.Components.WebView.Maui;
using ObroZa.Client.Maui.PageModels;
using ObroZa.Client.Maui.Utils;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Dtos.RioExam;
using ObroZa.Shared.Services.Contracts;
using Plugin.Maui.ScreenSecurity;
using WebKit;

namespace ObroZa.Tests;

public class ExamAndZoomTests
{
    /// <summary>
    /// Attempt ids count down from 10 in list order, so Exam(1, 2, 8, 7, 3) gives ids 10, 9, 8, 7
    /// and 6 with those statuses.
    /// </summary>
    static ActiveExamDetailsDto Exam(params int[] statuses) => new()
    {
        ActiveContent = new RioContentDto { Id = 61 },
        ActiveProduct = new RioProductDto { Id = 661 },
        examAttemptList = new() { ExamAttempts = statuses.Select((status, index) => new ExamAttemptDto { Id = 10 - index, EStatus = status }).ToList() },
    };

    static async Task<McqWebPage> OpenExam(ActiveExamDetailsDto exam)
    {
        // The reset comes first so that a page left over from an earlier test cannot satisfy the
        // wait below.
        await TestApp.Reset();
        await TestApp.Publish(39986, exam);
        await TestApp.Until(() => TestApp.Navigation.CurrentPage is McqWebPage);
        return (McqWebPage)TestApp.Navigation.CurrentPage;
    }

    [Fact]
    public async Task ExamPageBuildsAddressFromLowestOpenAttemptAndLoadsReportOnCancel()
    {
        var storage = TestApp.Get<IStorageService>();
        await storage.SetItem("access_token", "tok");
        await storage.SetItem("recId", "7");
        var page = await OpenExam(Exam(1, 2, 8, 7, 3));
        await TestApp.Until(() => page.ViewModel.Url is not null);
        // Ids 10, 9 and 6 have statuses 1, 2 and 3, while 8 and 7 have statuses 8 and 7 and do not
        // count; the lowest that counts is 6, hence ex=6. at and rt come from the stored
        // access_token and recId, and id and st come from the content and the product.
        Assert.Equal("https://play.exams.example/app/mcqfpa?at=tok&rt=7&id=61&st=661&ex=6", page.ViewModel.Url);
        // Screen protection is on while the exam page is shown, and the final Reset turns it off
        // again.
        Assert.True(TestApp.Get<IScreenSecurity>().IsProtectionEnabled);
        var webView = (WebView)((Grid)page.Content).Children[0];
        await TestApp.Until(() => (webView.Source as UrlWebViewSource)?.Url == page.ViewModel.Url);
        // Navigating to the tut-cancel address makes the page load the report for attempt 10, the
        // first one in the list.
        await TestApp.Run(() => ((IWebViewController)webView).SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, "https://exam.test/tut-cancel")));
        await TestApp.Until(() => ((UrlWebViewSource)webView.Source).Url == "https://play.exams.example/app/examreport?at=tok&rt=7&ex=10");

        // With only statuses 7 and 8, no attempt qualifies and no address is built; the 200 ms
        // wait gives the page model time to set one if it were going to.
        page = await OpenExam(Exam(7, 8));
        await Task.Delay(200);
        Assert.Null(page.ViewModel.Url);
        await TestApp.Reset();
        Assert.False(TestApp.Get<IScreenSecurity>().IsProtectionEnabled);
    }

    [Fact]
    public async Task ExamPageShowsLoadErrorWhenTheRecordIdIsNotANumber()
    {
        // recId must parse as a number, and seven does not, so the load error alert appears; the
        // key is removed afterwards so later tests do not inherit it.
        await TestApp.Get<IStorageService>().SetItem("recId", "seven");
        var mark = TestApp.Mark();
        await OpenExam(Exam(1));
        await TestApp.Until(() => TestApp.Printed(mark).Contains("ALERT: Exam details Load Error"));
        await TestApp.Get<IStorageService>().RemoveItem("recId");
        await TestApp.Reset();
    }

    [Fact]
    public async Task ZoomPageHandsMeetingToRootComponentAndAlertsWhenDecryptionFails()
    {
        await TestApp.Reset();
        var meeting = new ZoomMeetingRequest { MeetingNumber = "123" };
        await TestApp.Publish(40272, meeting);
        await TestApp.Until(() => TestApp.Navigation.CurrentPage is ZoomPage);
        var page = (ZoomPage)TestApp.Navigation.CurrentPage;
        // The published request object itself is the Meeting parameter of the first root
        // component.
        Assert.Same(meeting, ((BlazorWebView)page.Content).RootComponents[0].Parameters!["Meeting"]);
        var webView = (WKWebView)((BlazorWebView)page.Content).Handler!.PlatformView!;
        var policies = new List<WKNavigationActionPolicy>();
        // Each navigation type is offered to the WebKit delegate: link clicks are cancelled, and
        // other navigations are allowed.
        foreach (var type in new[] { WKNavigationType.LinkActivated, WKNavigationType.Other })
            webView.NavigationDelegate!.DecidePolicy(webView, new() { NavigationType = type, Request = new(new("http://127.0.0.1/link")) }, new(), (policy, _) => policies.Add(policy));
        Assert.Equal([WKNavigationActionPolicy.Cancel, WKNavigationActionPolicy.Allow], policies);
        var mark = TestApp.Mark();
        // The test expects decryption of this value to fail, which shows an alert and leaves
        // IsLoading true.
        var retrieve = new ProductRetriveDto { EncZoomMeetingID = new BCCrypt().AESEncryption("123", new string('k', 32), false) };
        await TestApp.Run(() => page.ViewModel.PageRequest = new ShowPageRequest { ProductRetrive = retrieve });
        await TestApp.Until(() => TestApp.Printed(mark).Contains("ALERT: Arise an Exception"));
        Assert.True(page.ViewModel.IsLoading);
        await TestApp.Reset();
    }

    [Fact]
    public async Task ZoomMeetingPageStopsAtThePlaceholderKey()
    {
        await TestApp.Reset();
        // With these values the page is expected to stop before it ever sets the web view's
        // Source.
        await TestApp.Publish(40203, new ShowPageRequest { ProductRetrive = new() { EncZoomMeetingID = "AAAA", EncZoomMeetingPassword = "AAAA" } });
        await TestApp.Until(() => TestApp.Navigation.CurrentPage is ZoomMeetingPage);
        Assert.Null(((WebView)((ContentPage)TestApp.Navigation.CurrentPage).Content).Source);
        await TestApp.Reset();
    }
}

public class CryptoTests
{
    [Fact]
    public void CryptoHelperRoundTrips()
    {
        var cipher = CryptoHelper.Encrypt("meeting 123/ü");
        Assert.NotEqual("meeting 123/ü", cipher);
        // Decrypt must accept ciphertext in which every + has arrived as a space, as happens after
        // URL query decoding.
        Assert.Equal("meeting 123/ü", CryptoHelper.Decrypt(cipher.Replace("+", " ")));
    }

    [Fact]
    public void BCCryptRoundTripsWithAValidKeyAndRefusesAnother()
    {
        var crypt = new BCCrypt();
        var key = "0123456789abcdef0123456789abcdef";
        var cipher = crypt.AESEncryption("pass word", key, false);
        Assert.Equal("pass word", crypt.AESDecryption(cipher, key, false));
        // A different 32-character key fails, and a key of the wrong length is refused with an
        // ArgumentException.
        Assert.ThrowsAny<Exception>(() => crypt.AESDecryption(cipher, "fedcba9876543210fedcba9876543210", false));
        Assert.ThrowsAny<ArgumentException>(() => crypt.AESDecryption(cipher, "YOUR_SALT_TEXT", false));
        // NewPassword returns a value that works as the key for both encrypting and decrypting.
        var password = crypt.NewPassword();
        Assert.Equal("pass word", crypt.AESDecryption(crypt.AESEncryption("pass word", password, false), password, false));
    }
}
