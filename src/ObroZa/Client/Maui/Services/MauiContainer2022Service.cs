/*
 * Wraps a CBFS Vault container file and exposes its content metadata and files. Open and GetStream
 * both build a Cbvault into the shared vault field. Each reads the vault's root data and decrypts
 * it with BCCrypt into the vault password, applying it only if CheckVaultPassword accepts it. The
 * tag properties, OpenFile, OpenFileEx, CreateFileEx, DeleteFile and GetProduct act on that shared
 * field, so one of those two must run first. GetContentInfo and GetJsonInfo open their own
 * short-lived Cbvault on the given path instead. Close and the finalizer close the shared vault
 * when it is active.
 */
using callback.CBFSVault;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Utils;
using ObroZa.Shared.Dtos;
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ObroZa.Client.Maui.Services
{
    public class MauiContainer2022Service : IContainerService
	{
		
		/// <summary>
		/// Shared vault instance. It is null until Open or GetStream assigns it and is replaced
		/// each time either runs. Members that use it without a null check throw if called before
		/// then.
		/// </summary>
		private Cbvault vault;

		public bool Active
		{
			// Reads vault.Active directly, so before any Open or GetStream this throws rather than
			// returning false.
			get { return vault.Active; }
		}

		/// <summary>
		/// Each property below reads one tag of the vault's "statejson" file on every access.
		/// Nothing is cached, so values follow whichever vault the shared field currently holds.
		/// </summary>
		public long contentid => vault.GetFileTagAsNumber("statejson", "contentid");

		public string contentname => vault.GetFileTagAsString("statejson", "contentname");

		public string contenttitle => vault.GetFileTagAsString("statejson", "contenttitle");
        
		public long sortorder=> vault.GetFileTagAsNumber("statejson", "sortorder");
		
		public long contentkey  => vault.GetFileTagAsNumber("statejson", "contentkey");

		public long contenttype => vault.GetFileTagAsNumber("statejson", "contenttype");

		public string filename => vault.GetFileTagAsString("statejson", "filename");

		public long contentsize => vault.GetFileTagAsNumber("statejson", "contentsize");

		public string extension => vault.GetFileTagAsString("statejson", "extension");
		
		public string imageurl => vault.GetFileTagAsString("statejson", "imageurl");

		public long durationinseconds => vault.GetFileTagAsNumber("statejson", "durationinseconds");

        public string mimetype => vault.GetFileTagAsString("statejson", "mimetype");
		
		public string displayname => vault.GetFileTagAsString("statejson", "displayname");

		public long publisherid => vault.GetFileTagAsNumber("statejson", "publisherid");

		public string publishername => vault.GetFileTagAsString("statejson", "publishername");

		public string publisheremail => vault.GetFileTagAsString("statejson", "publisheremail");
		
		public bool allowedsecondscreen => vault.GetFileTagAsBoolean("statejson", "allowedsecondscreen");

		public DateTimeOffset encryptiondate => vault.GetFileTagAsDateTime("statejson", "encryptiondate");

		public long contentlength => vault.GetFileTagAsNumber("statejson", "contentlength");
		
		public long productid => vault.GetFileTagAsNumber("statejson", "productid");

		public long productcode => vault.GetFileTagAsNumber("statejson", "productcode");

		public string productname => vault.GetFileTagAsString("statejson", "productname");

		public string contactname => vault.GetFileTagAsString("statejson", "contactname");
		
		public string contactmobile => vault.GetFileTagAsString("statejson", "contactmobile");

		public string contactemail => vault.GetFileTagAsString("statejson", "contactemail");
		
		public long eopens => vault.GetFileTagAsNumber("statejson", "eopens");

		public long ewatchtime => vault.GetFileTagAsNumber("statejson", "ewatchtime");

		public long evalidity => vault.GetFileTagAsNumber("statejson", "evalidity");

		public long opens => vault.GetFileTagAsNumber("statejson", "opens");

		/// <summary>
		/// Unlike ewatchtime, this tag is read as a string.
		/// </summary>
		public string watchtime => vault.GetFileTagAsString("statejson", "watchtime");

		public long validity => vault.GetFileTagAsNumber("statejson", "validity");
		
		public long validityindays => vault.GetFileTagAsNumber("statejson", "validityindays");
		
		public long tenantid => vault.GetFileTagAsNumber("statejson", "tenantid");

		/// <summary>
		/// Yields 0 when the "shapes" file has no "revision" tag instead of asking the vault for a
		/// missing tag.
		/// </summary>
		public long revision => vault.FileTagExists("shapes", 0, "revision") ? vault.GetFileTagAsNumber("shapes", "revision") : 0;
		
		public void Init(string key)
		{

        }

        public void Open(string filePath, string key, bool readOnly = false)
        {
            try
            {
                // Unless key equals this fixed string, Open returns without opening anything and
                // without an error, and the shared field keeps its previous value.
                if (key != "ENCRYPTION_KEY_PLACEHOLDER")
                    return;
                vault = new Cbvault();
                vault.RuntimeLicense = AppConstants.RuntimeLicense22;
                vault.VaultFile = filePath;
                // Paths inside the vault use backslash as separator, so a nested name is written
                // dir\file.
                vault.PathSeparator = '\\';
                vault.UseAccessTime = false;
                vault.ReadOnly = readOnly;
                vault.VaultEncryption = VaultEncryptionKind.veAES256;
                // Always opened with fmReadWrite; the readOnly argument reaches the vault only
                // through the ReadOnly property set above.
                vault.OpenVault(OpenVaultMode.fmReadWrite, 0);
                string pwd = string.Empty;
                // The root data holds the vault password as encrypted text. All its bytes are
                // read, decoded as UTF-8 and decrypted by BCCrypt with a fixed key.
                using (var rootData = vault.OpenRootData())
                {
                    byte[] rootDataBytes = new byte[rootData.Length];
                    rootData.Read(rootDataBytes, 0, (int)rootData.Length);
                    string encryptedPassword = System.Text.Encoding.UTF8.GetString(rootDataBytes);
                    BCCrypt crypt = new BCCrypt();
                    pwd = crypt.AESDecryption(encryptedPassword, "ROOT_DATA_KEY_PLACEHOLDER", false);
                }
                // If the check fails, no password is applied and Open still returns normally.
                if (vault.CheckVaultPassword(pwd))
                {
                    vault.VaultPassword = pwd;
                }
            }
            catch (Exception ex)
            {
                // Any failure closes the vault and rethrows the original exception with its stack
                // intact.
                vault.CloseVault();
                throw;
            }
        }

        public Stream OpenFile(string fileName, string key, string password = "")
		{
			// A non-matching key yields an empty MemoryStream rather than an error, so callers see
			// a zero-length stream.
			if (key != "clientidkey")
			{
				return new MemoryStream();
			}
			// Opens for reading only; the password argument, empty by default, is passed through
			// to the vault.
			return vault.OpenFile(fileName, FileOpenMode.fmRead, true, false, password);
		}

		public Stream OpenFileEx(string fileName, string key)
		{
			if (key != "constinen6key")
			{
				return new MemoryStream();
			}
			// Same fixed-key gate as OpenFile, but goes through OpenFileEx with an empty password.
			return vault.OpenFileEx(fileName, FileOpenMode.fmRead, true, false, false, true, 0, "");
		}

		public Stream CreateFileEx(string fileName)
		{
			// Opens with fmCreate on the shared vault; unlike OpenFileEx there is no key check.
			return vault.OpenFileEx(fileName, FileOpenMode.fmCreate, false, true, true, true, 0, "");
		}

		public bool FileExists(string fileName)
		{
			// Checking Active first lets a closed vault answer false instead of calling into it.
			if (vault.Active)
			{
				return vault.FileExists(fileName);
			}
			return false;
        }

        public RioContentInfoDto GetContentInfo(string filePath, string fileName)
        {
            // Only "statejson" is accepted and any other name returns null. Otherwise a non-null
            // DTO is returned even when the password check fails.
            if (fileName != "statejson")
                return null;
            RioContentInfoDto contentinfo = new RioContentInfoDto();
            // Uses its own Cbvault and leaves the shared field untouched; the using block disposes
            // it even when an exception escapes.
            using (Cbvault cBFSVault = new Cbvault())
            {
                cBFSVault.RuntimeLicense = AppConstants.RuntimeLicense22;
                cBFSVault.VaultFile = filePath;
                cBFSVault.UseAccessTime = false;
                cBFSVault.VaultEncryption = VaultEncryptionKind.veAES256;
                cBFSVault.OpenVault(OpenVaultMode.fmReadWrite, 0);

                string pwd = string.Empty;
                using (var rootData = cBFSVault.OpenRootData())
                {
                    byte[] rootDataBytes = new byte[rootData.Length];
                    rootData.Read(rootDataBytes, 0, (int)rootData.Length);
                    string encryptedPassword = System.Text.Encoding.UTF8.GetString(rootDataBytes);
                    BCCrypt crypt = new BCCrypt();
                    pwd = crypt.AESDecryption(encryptedPassword, "ROOT_DATA_KEY_PLACEHOLDER", false);
                    rootData.Close();
                }

                // When the password check fails or the vault is inactive, the DTO keeps its
                // default values.
                if (cBFSVault.CheckVaultPassword(pwd))
                {
                    cBFSVault.VaultPassword = pwd;
                    if (cBFSVault.Active)
                    {
                        // A corrupted vault gives IsCorrupted true with every other field left
                        // unset.
                        if (cBFSVault.IsCorrupted)
                        {
                            contentinfo.IsCorrupted = true;
                        }
                        else
                        {
                            // This tag is named "ContentExtension", unlike the "extension" tag the
                            // property reads.
                            contentinfo.ContentExtension = cBFSVault.GetFileTagAsString("statejson", "ContentExtension");
                            // Convert.ToInt32 throws OverflowException for tag values outside int
                            // range, for example 3000000000.
                            contentinfo.ContentId = Convert.ToInt32(cBFSVault.GetFileTagAsNumber("statejson", "contentid"));
                            contentinfo.DurationInSeconds = cBFSVault.GetFileTagAsNumber("statejson", "durationinseconds");
                            contentinfo.ContentKey = Convert.ToInt32(cBFSVault.GetFileTagAsNumber("statejson", "contentkey"));
                            contentinfo.ProductCode = Convert.ToInt32(cBFSVault.GetFileTagAsNumber("statejson", "productcode"));
                            contentinfo.ProductId = Convert.ToInt32(cBFSVault.GetFileTagAsNumber("statejson", "productid"));
                            contentinfo.ProductName = cBFSVault.GetFileTagAsString("statejson", "productname");
                        }
                        // CloseVault runs only on the active path; otherwise disposal at the end
                        // of the using block ends the instance.
                        cBFSVault.CloseVault();
                    }
                }
            }

            return contentinfo;
        }

        public s3jsonDto GetJsonInfo(string filePath)
        {
            // Returned as this empty DTO when the password check fails or the vault is inactive.
            s3jsonDto jsonInfo = new s3jsonDto();
			using (Cbvault cBFSVault = new Cbvault())
			{
				cBFSVault.RuntimeLicense = AppConstants.RuntimeLicense22;
                Stream stream;
                cBFSVault.UseAccessTime = false;
                cBFSVault.PathSeparator = '\\';
                cBFSVault.VaultFile = filePath;
                cBFSVault.VaultEncryption = VaultEncryptionKind.veAES256;
                cBFSVault.OpenVault(OpenVaultMode.fmReadWrite, 0);
                string pwd = string.Empty;
                using (stream = cBFSVault.OpenRootData())
				{
					byte[] rootDataBytes = new byte[stream.Length];
					stream.Read(rootDataBytes, 0, (int)stream.Length);
					string encryptedPassword = System.Text.Encoding.UTF8.GetString(rootDataBytes);
					BCCrypt crypt = new BCCrypt();
					pwd = crypt.AESDecryption(encryptedPassword, "ROOT_DATA_KEY_PLACEHOLDER", false);
					stream.Close();
				}
				if (cBFSVault.CheckVaultPassword(pwd))
				{
					cBFSVault.VaultPassword = pwd;
					if (cBFSVault.Active)
					{
						// The file named by AppConstants.filejson is opened with the vault
						// password and deserialized as JSON straight from the stream.
						stream = cBFSVault.OpenFileEx(AppConstants.filejson, FileOpenMode.fmRead, true, false, true, true, 0, pwd);
						jsonInfo = JsonSerializer.Deserialize<s3jsonDto>(stream);
						stream.Dispose();
						cBFSVault.CloseVault();
					}
				}
			}
			return jsonInfo;
        }

		public Stream GetStream(string filePath, string fileName)
        {
            // Any name other than "statejson" returns null before the shared field is touched.
            if (fileName != "statejson" ) return null;

            // Replaces the shared vault. Afterwards the tag properties and file methods act on
            // this path's vault, which stays open for the returned stream.
            vault = new Cbvault();
            vault.UseAccessTime = false;
            vault.VaultEncryption = VaultEncryptionKind.veAES256;
            vault.RuntimeLicense = AppConstants.RuntimeLicense22;
            vault.VaultFile = filePath;
            Stream stateStream = null;
            
            try
            {
                vault.OpenVault(OpenVaultMode.fmReadWrite, 0);
                string pwd = string.Empty;
                using (var rootData = vault.OpenRootData())
                {
                    byte[] rootDataBytes = new byte[rootData.Length];
                    rootData.Read(rootDataBytes, 0, (int)rootData.Length);
                    string encryptedPassword = System.Text.Encoding.UTF8.GetString(rootDataBytes);
                    BCCrypt crypt = new BCCrypt();
                    pwd = crypt.AESDecryption(encryptedPassword, "ROOT_DATA_KEY_PLACEHOLDER", false);
                    rootData.Close();
                }
                if (vault.CheckVaultPassword(pwd))
                {
                    vault.VaultPassword = pwd;
                    string stateFileName = string.Empty;
                    string statePassword = string.Empty;
                    if (vault.Active)
                    {
                        // The state file's name and password come from the "fcrypt" and "pcrypt"
                        // tags of the "cryptstream" file, and stay empty if the vault is not
                        // active.
                        stateFileName = vault.GetFileTagAsString("cryptstream", "fcrypt");
                        statePassword  = vault.GetFileTagAsString("cryptstream", "pcrypt");

                    }
                    using var productStream = vault.OpenFileEx("app.min.ttl", FileOpenMode.fmRead, true, false, true, true, 0, pwd);
                    RioProductDto product = JsonSerializer.Deserialize<RioProductDto>(productStream);

                    // The returned stream comes from the shared vault, which is left open here.
                    stateStream = vault.OpenFileEx(stateFileName, FileOpenMode.fmRead, true, false, true, true, 0, pwd);
                }
            }
            catch
            {
                // On failure the shared vault is closed, disposed and set to null. Members that
                // use it without a null check then throw until Open or GetStream runs again.
                vault.CloseVault();
                vault.Dispose();
                vault = null;
                throw;
            }

            // Null when the password check fails, since stateStream keeps its initial value.
            return stateStream;
        }

        public void Close(bool force=false)
        {
            // The null and Active checks make Close do nothing before any open and on repeated
            // calls.
            if (vault is not null && vault.Active)
            {
                vault.CloseVault();
            }
        }

        public void DeleteFile(string fileName)
        {
            // Acts on the shared vault, so Open or GetStream must have set it first.
            vault.DeleteFile(fileName);
        }

        public RioProductDto GetProduct()
		{
			RioProductDto productDto = new RioProductDto();
			// Passes the key OpenFileEx expects, so a real vault stream is returned, then parses
			// the "app.min.ttl" file as JSON.
			using (Stream zipstream = OpenFileEx("app.min.ttl", "constinen6key"))
			{
				productDto = JsonSerializer.Deserialize<RioProductDto>(zipstream);
				zipstream.Close();
			}
			return productDto;
		}

		public int GetLibVer()
		{
			// Fixed library version for this implementation; SetLibVer does not change it.
			return 2022;
		}

        public void SetLibVer(int libVer)
        {
            
        }

        /// <summary>
        /// Finalizer closes the shared vault if it is still active, covering instances that were
        /// never closed explicitly.
        /// </summary>
        ~MauiContainer2022Service()
        {
            if (vault is not null && vault.Active)
            {
                vault.CloseVault();
            }
        }
    }
}
