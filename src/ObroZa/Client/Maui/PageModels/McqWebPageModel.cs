/*
 * Builds web addresses for an exam page and a report page from the current exam details. Setting
 * ExamDetails triggers the generated change hook, which picks an open attempt and fills the bound
 * Url with a query carrying the access token, the stored "recId" value and the content, product
 * and attempt ids. ShowReport builds its address the same way but returns it instead of storing
 * it. It reads ExamDetails without a null check, so ExamDetails must be set first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Maui.Utils;
using ObroZa.Shared.Dtos.RioExam;
using ObroZa.Shared.Services;
using ObroZa.Shared.Services.Contracts;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ObroZa.Client.Maui.PageModels
{
    public partial class McqWebPageModel : ObservableObject
    {
        [ObservableProperty]
        string url;

        [AutoInject]
        readonly IAuthTokenProvider _authTokenProvider;
        [AutoInject]
        public readonly IStorageService _settingsService;
        [ObservableProperty]
        ActiveExamDetailsDto examDetails;
        public int ExamAttemptId { get; set; }

        /// <summary>
        /// Runs after the generated ExamDetails setter stores a new value; a null value leaves Url
        /// unchanged.
        /// </summary>
        async partial void OnExamDetailsChanged(ActiveExamDetailsDto value)
        {
            try
            {
                if (value != null)
                {
                    this.ExamDetails = value;
                    await LoadExamAttempt();
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task LoadExamAttempt()
        {
            try
            {
                // Picks the lowest Id among attempts whose EStatus is neither 7 nor 8: with Id 5
                // (status 1) and Id 3 (status 8), the result is 5. With no such attempt the result
                // is 0, and no Url is built.
                ExamAttemptId = this.ExamDetails.examAttemptList.ExamAttempts.Where(x => x.EStatus != 8 && x.EStatus != 7).Any()
                    ? this.ExamDetails.examAttemptList.ExamAttempts.Where(x => x.EStatus != 8 && x.EStatus != 7).Min(x => x.Id)
                    : 0;
                if (ExamAttemptId != 0)
                {
                    var authToken = await this._authTokenProvider.GetAccessTokenAsync();
                    var recId = await this._settingsService.GetItem("recId");
                    // Non-numeric text here throws, and the catch below shows it as an alert.
                    int recordId = Convert.ToInt32(recId);
                    var recordType = recordId.ToString();
                    var contentId = Convert.ToInt32(this.ExamDetails.ActiveContent.Id);
                    var productId = this.ExamDetails.ActiveProduct.Id;

                    string host = "https://play.exams.example/app/mcqfpa";

                    // Placeholder indexes are out of order: at takes authToken ({2}), rt takes
                    // recordType ({1}), id is contentId, st is productId and ex is the chosen
                    // attempt. Keep each index paired with its query key when editing.
                    this.Url = string.Format("{0}?at={2}&rt={1}&id={3}&st={4}&ex={5}", host, recordType, authToken, contentId, productId, ExamAttemptId);
                }
            }
            catch (Exception ex)
            {
                await Application.Current.MainPage.DisplayAlert(
                    "Exam details Load Error", ex.Message, "OK");
            }
        }
        public static string Confkey()
        {
            return "YOUR_ENCRYPTION_KEY";
        }
        [RelayCommand]
        public async Task ClosePage()
        {
          // Pops the current page off the main page's navigation stack.
          await Application.Current.MainPage.Navigation.PopAsync();  
        }
        public async Task<string> ShowReport()
        {
            // The report takes the highest Id among attempts with EStatus 1 or 8: with Id 3
            // (status 8) and Id 5 (status 1), it takes 5. When none match it uses 0.
            var reportAttemptId = this.ExamDetails.examAttemptList.ExamAttempts.Where(x => x.EStatus == 1 || x.EStatus == 8).Any()
                ? this.ExamDetails.examAttemptList.ExamAttempts.Where(x => x.EStatus == 1 || x.EStatus == 8).Max(x => x.Id)
                : 0;
            var accessToken = await this._authTokenProvider.GetAccessTokenAsync();
            string token = accessToken.ToString();
            var recId = await this._settingsService.GetItem("recId");
            int recordId = Convert.ToInt32(recId);
            string recordType = recordId.ToString();
            string host = "https://play.exams.example/app/examreport";
            return string.Format("{0}?at={2}&rt={1}&ex={3}", host, recordType, token, reportAttemptId);
        }
    }
}
