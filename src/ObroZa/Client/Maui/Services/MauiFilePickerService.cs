/*
 * Wraps the MAUI file and folder pickers and returns the chosen paths as FileDto objects.
 * GetFileAsync and GetFilesAsync build a map from each platform to the file type strings it
 * accepts (type identifiers, MIME types or extensions) and pass it to FilePicker.
 * GetFilesFromFolderAsync first calls GetFolderAsync to get a folder, then scans that folder on
 * disk for text, office and PDF files. OpenLocalPdf hands an existing path to the system launcher.
 * The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Storage;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos.Files;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace ObroZa.Client.Maui.Services;

public class MauiFilePickerService : IFilePickerService
{
    /// <summary>
    /// Only the exact, case-sensitive filter "pdf" selects the PDF map; any other value, including
    /// the empty default, uses the generic map. There are three possible results: a FileDto with
    /// FilePath set when a file is picked, a FileDto without a path when the user cancels, and null
    /// when an exception is thrown.
    /// </summary>
    public async Task<FileDto> GetFileAsync(string title = "Please select a rio file", string filter = "")
    {
        var result = new FileDto();

        try
        {
            Dictionary<DevicePlatform, IEnumerable<string>> fileTypes;

            if (filter == "pdf")
            {
                fileTypes = new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.iOS, new[] { "com.adobe.pdf" } },
                    { DevicePlatform.Android, new[] { "application/pdf" } },
                    { DevicePlatform.WinUI, new[] { ".pdf" } },
                    { DevicePlatform.Tizen, new[] { "application/pdf" } },
                    { DevicePlatform.MacCatalyst, new[] { "com.adobe.pdf" } },
                };
            }
            else
            {
                fileTypes = new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.iOS, new[] { "public.data" } },
                    { DevicePlatform.Android, new[] { "application/octet-stream", "application/x-rio", "application/vnd.rio", "application/zip" } },
                    { DevicePlatform.WinUI, new[] { ".rio", "application/octet-stream" } },
                    { DevicePlatform.Tizen, new[] { ".rio" } },
                    { DevicePlatform.MacCatalyst, new[] { "public.data", "public.item", "public.content" } },
                };
            }

            var customFileType = new FilePickerFileType(fileTypes);
            var options = new PickOptions
            {
                PickerTitle = title,
                FileTypes = customFileType,
            };

            var uploadedFile = await FilePicker.PickAsync(options);

            if (uploadedFile is not null)
            {
                result.FilePath = uploadedFile.FullPath;
            }

            return result;
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Uses the same picker flow as GetFileAsync, but is fixed to GIF images and allows several
    /// files to be chosen. A cancelled pick gives an empty list, while an exception gives null.
    /// </summary>
    public async Task<List<FileDto>> GetFilesAsync()
    {
        var result = new List<FileDto>();

        try
        {

            var customFileType = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.iOS, new[] { "public.gif" } },
                    { DevicePlatform.Android, new[] { "image/gif" } },
                    { DevicePlatform.WinUI, new[] { ".gif", ".GIF" } },
                    { DevicePlatform.Tizen, new[] { ".gif" } },
                    { DevicePlatform.MacCatalyst, new[] { "public.gif", "com.compuserve.gif" } }
                });
            var options = new PickOptions
            {
                PickerTitle = "Please select a rio file",
                FileTypes = customFileType,
            };

            var uploadedFiles = await FilePicker.PickMultipleAsync(options);

            if (uploadedFiles is not null)
            {
                foreach (var uploadedFile in uploadedFiles)
                {
                    result.Add(new FileDto
                    {
                        FilePath = uploadedFile.FullPath
                    });
                }
            }

            return result;
        }
        catch (Exception)
        {
        }
        return null;
    }


    /// <summary>
    /// Returns an empty list when no folder is chosen. The directory scan runs synchronously after
    /// the folder prompt and has no try/catch, so IO or permission errors from GetFiles reach the
    /// caller.
    /// </summary>
    public async Task<List<FileDto>> GetFilesFromFolderAsync(bool Recursive = true, int MaxFiles = 9999)
    {

        var result = new List<FileDto>();

        string initialDirectoryPath = await GetFolderAsync();

        if (!string.IsNullOrEmpty(initialDirectoryPath))
        {
            var files = new List<FileInfo> { };

            SearchOption searchOptions = Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            var directory = new DirectoryInfo(initialDirectoryPath);

            // Each pattern is searched separately and its results are appended, so the list is
            // grouped in pattern order, with .txt files first and .pdf files last.
            foreach (string pattern in new[] { "*.txt", "*.docx", "*.doc", "*.xlsx", "*.xls", "*.ppt", "*.pptx", "*.pdf" })
            {
                files.AddRange(directory.GetFiles(pattern, searchOptions));

            }

            // Take keeps the first MaxFiles entries in that grouped order. For example, with
            // MaxFiles 3, two .txt files and five .pdf files give both .txt files and one .pdf. A
            // MaxFiles of zero or less gives an empty list.
            foreach (var file in files.Take(MaxFiles))
            {
                result.Add(new FileDto
                {
                    FilePath = file.FullName
                });
            }

            return result;
        }
        else
        {
            return new List<FileDto>();
        }


    }

    /// <summary>
    /// Shows the toolkit folder picker without a cancellation token and returns the chosen folder's
    /// path.
    /// </summary>
    public async Task<string> GetFolderAsync()
    {
        string folderPath = "";

        var folderPickerResult = await FolderPicker.Default.PickAsync(default);

        // On cancel or failure folderPath stays an empty string, never null.
        // GetFilesFromFolderAsync relies on this through its IsNullOrEmpty check.
        if (folderPickerResult.IsSuccessful)
        {
            folderPath = folderPickerResult.Folder.Path;

        }

        return folderPath;
    }


    /// <summary>
    /// Launches the system handler only when the file exists, so a missing path does nothing.
    /// Exceptions from the launch are caught, so the returned task completes without error in both
    /// cases.
    /// </summary>
    public async Task OpenLocalPdf(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                var pdfFile = new ReadOnlyFile(filePath);   // Geef de app alleen leesbevoegdheid voor het openen van het bestand 

                await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest()
                {
                    File = pdfFile
                });
            }
        }
        catch (Exception)
        {
        }




    }

}
