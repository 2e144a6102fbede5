// Working replacement for callback.CBFSVault's Cbvault, written from the app's calls: a vault is one zip archive
// (System.IO.Compression) holding its files, each file's tags as JSON under "$tags/", the root data under "$root"
// and the SHA-256 of the vault password under "$password". The runtime licence is stored, never checked.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace callback.CBFSVault
{
    public enum VaultEncryptionKind { veNone, veAES256 }

    public enum OpenVaultMode { fmOpenExisting, fmReadWrite }

    public enum FileOpenMode { fmRead, fmCreate }

    public sealed class Cbvault : IDisposable
    {
        const string Root = "$root", Password = "$password", Tags = "$tags/";
        FileStream? file;
        ZipArchive? archive;

        public string RuntimeLicense { get; set; } = "";
        public string VaultFile { get; set; } = "";
        public char PathSeparator { get; set; } = '/';
        public bool UseAccessTime { get; set; }
        public bool ReadOnly { get; set; }
        /// <summary>
        /// Stored only: entries are written to the zip unencrypted whatever this says, whereas CBFS
        /// Vault encrypts the vault's contents when encryption is set.
        /// </summary>
        public VaultEncryptionKind VaultEncryption { get; set; }
        public string VaultPassword { get; set; } = "";

        /// <summary>Open, and unlocked by the vault password.</summary>
        public bool Active => archive is not null && CheckVaultPassword(VaultPassword);

        /// <summary>A vault whose root data is missing is damaged.</summary>
        public bool IsCorrupted => Vault.GetEntry(Root) is null;

        ZipArchive Vault => archive ?? throw new InvalidOperationException("The vault is not open.");

        public void OpenVault(OpenVaultMode mode, int flags)
        {
            file = new FileStream(VaultFile, FileMode.Open, ReadOnly ? FileAccess.Read : FileAccess.ReadWrite);
            archive = new ZipArchive(file, ReadOnly ? ZipArchiveMode.Read : ZipArchiveMode.Update);
        }

        public void CloseVault()
        {
            archive?.Dispose();
            file?.Dispose();
            archive = null;
            file = null;
        }

        public void Dispose() => CloseVault();

        public Stream OpenRootData() => Read(Root);

        public bool CheckVaultPassword(string password)
        {
            using var reader = new StreamReader(Read(Password));
            return reader.ReadToEnd() == Hash(password);
        }

        public bool FileExists(string fileName) => Vault.GetEntry(Name(fileName)) is not null;

        public void DeleteFile(string fileName) => Vault.GetEntry(Name(fileName))?.Delete();

        /// <summary>
        /// Both open calls ignore the access and share flags and the file password, where CBFS
        /// Vault uses such a password to encrypt that one file.
        /// </summary>
        public Stream OpenFile(string fileName, FileOpenMode mode, bool readEnabled, bool writeEnabled, string password) => Open(fileName, mode);

        public Stream OpenFileEx(string fileName, FileOpenMode mode, bool readEnabled, bool writeEnabled, bool shareDenyRead, bool shareDenyWrite, int encryption, string password) => Open(fileName, mode);

        public string GetFileTagAsString(string fileName, string tagName) =>
            ReadTags(fileName).TryGetValue(tagName, out var value) ? value : throw new KeyNotFoundException($"No tag '{tagName}' on '{fileName}'.");

        public long GetFileTagAsNumber(string fileName, string tagName) => long.Parse(GetFileTagAsString(fileName, tagName));

        public bool GetFileTagAsBoolean(string fileName, string tagName) => bool.Parse(GetFileTagAsString(fileName, tagName));

        public DateTimeOffset GetFileTagAsDateTime(string fileName, string tagName) => DateTimeOffset.Parse(GetFileTagAsString(fileName, tagName));

        /// <summary>
        /// tagId is ignored and tags are found by name only, unlike CBFS Vault, where a tag can
        /// also be looked up by its id.
        /// </summary>
        public bool FileTagExists(string fileName, int tagId, string tagName) => ReadTags(fileName).ContainsKey(tagName);

        Stream Open(string fileName, FileOpenMode mode)
        {
            if (!Active) throw new UnauthorizedAccessException("The vault is locked.");
            if (mode == FileOpenMode.fmRead)
                return FileExists(fileName) ? Read(Name(fileName)) : throw new FileNotFoundException($"No file '{fileName}' in the vault.");
            DeleteFile(fileName);
            return Vault.CreateEntry(Name(fileName)).Open();
        }

        /// <summary>A copy of an entry's bytes, empty when the entry is missing.</summary>
        Stream Read(string entryName)
        {
            var copy = new MemoryStream();
            using (var entry = Vault.GetEntry(entryName)?.Open())
                entry?.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }

        Dictionary<string, string> ReadTags(string fileName)
        {
            using var tags = Read(Tags + Name(fileName));
            return tags.Length == 0 ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(tags)!;
        }

        string Name(string fileName) => fileName.Replace(PathSeparator, '/').TrimStart('/');

        static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
    }
}
