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
		
		private Cbvault mmf;

		public bool Active
		{
			get { return mmf.Active; }
		}

		public long contentid => mmf.GetFileTagAsNumber("statejson", "contentid");

		public string contentname => mmf.GetFileTagAsString("statejson", "contentname");

		public string contenttitle => mmf.GetFileTagAsString("statejson", "contenttitle");
        
		public long sortorder=> mmf.GetFileTagAsNumber("statejson", "sortorder");
		
		public long contentkey  => mmf.GetFileTagAsNumber("statejson", "contentkey");

		public long contenttype => mmf.GetFileTagAsNumber("statejson", "contenttype");

		public string filename => mmf.GetFileTagAsString("statejson", "filename");

		public long contentsize => mmf.GetFileTagAsNumber("statejson", "contentsize");

		public string extension => mmf.GetFileTagAsString("statejson", "extension");
		
		public string imageurl => mmf.GetFileTagAsString("statejson", "imageurl");

		public long durationinseconds => mmf.GetFileTagAsNumber("statejson", "durationinseconds");

        public string mimetype => mmf.GetFileTagAsString("statejson", "mimetype");
		
		public string displayname => mmf.GetFileTagAsString("statejson", "displayname");

		public long publisherid => mmf.GetFileTagAsNumber("statejson", "publisherid");

		public string publishername => mmf.GetFileTagAsString("statejson", "publishername");

		public string publisheremail => mmf.GetFileTagAsString("statejson", "publisheremail");
		
		public bool allowedsecondscreen => mmf.GetFileTagAsBoolean("statejson", "allowedsecondscreen");

		public DateTimeOffset encryptiondate => mmf.GetFileTagAsDateTime("statejson", "encryptiondate");

		public long contentlength => mmf.GetFileTagAsNumber("statejson", "contentlength");
		
		public long productid => mmf.GetFileTagAsNumber("statejson", "productid");

		public long productcode => mmf.GetFileTagAsNumber("statejson", "productcode");

		public string productname => mmf.GetFileTagAsString("statejson", "productname");

		public string contactname => mmf.GetFileTagAsString("statejson", "contactname");
		
		public string contactmobile => mmf.GetFileTagAsString("statejson", "contactmobile");

		public string contactemail => mmf.GetFileTagAsString("statejson", "contactemail");
		
		public long eopens => mmf.GetFileTagAsNumber("statejson", "eopens");

		public long ewatchtime => mmf.GetFileTagAsNumber("statejson", "ewatchtime");

		public long evalidity => mmf.GetFileTagAsNumber("statejson", "evalidity");

		public long opens => mmf.GetFileTagAsNumber("statejson", "opens");

		public string watchtime => mmf.GetFileTagAsString("statejson", "watchtime");

		public long validity => mmf.GetFileTagAsNumber("statejson", "validity");
		
		public long validityindays => mmf.GetFileTagAsNumber("statejson", "validityindays");
		
		public long tenantid => mmf.GetFileTagAsNumber("statejson", "tenantid");

		public long revision => mmf.FileTagExists("shapes", 0, "revision") ? mmf.GetFileTagAsNumber("shapes", "revision") : 0;
		
		public void Init(string key)
		{

        }

        public void Open(string filePath, string key, bool readOnly = false)
        {
            try
            {
                if (key != "ENCRYPTION_KEY_PLACEHOLDER")
                    return;
                mmf = new Cbvault();
                mmf.RuntimeLicense = AppConstants.RuntimeLicense22;
                mmf.VaultFile = filePath;
                mmf.PathSeparator = '\\';
                mmf.UseAccessTime = false;
                mmf.ReadOnly = readOnly;
                mmf.VaultEncryption = VaultEncryptionKind.veAES256;
                mmf.OpenVault(OpenVaultMode.fmReadWrite, 0);
                string pwd = string.Empty;
                using (var mss = mmf.OpenRootData())
                {
                    byte[] b = new byte[mss.Length];
                    mss.Read(b, 0, (int)mss.Length);
                    string s = System.Text.Encoding.UTF8.GetString(b);
                    BCCrypt bcc = new BCCrypt();
                    pwd = bcc.AESDecryption(s, "ROOT_DATA_KEY_PLACEHOLDER", false);
                }
                if (mmf.CheckVaultPassword(pwd))
                {
                    mmf.VaultPassword = pwd;
                    _ = mmf.Active;
                }
            }
            catch (Exception ex)
            {
                mmf.CloseVault();
                throw;
            }
        }

        public Stream OpenFile(string fileName, string key, string password = "")
		{
			if (key != "clientidkey")
			{
				return new MemoryStream();
			}
			return mmf.OpenFile(fileName, FileOpenMode.fmRead, true, false, password);
		}

		public Stream OpenFileEx(string fileName, string key)
		{
			if (key != "constinen6key")
			{
				return new MemoryStream();
			}
			return mmf.OpenFileEx(fileName, FileOpenMode.fmRead, true, false, false, true, 0, "");
		}

		public Stream CreateFileEx(string fileName)
		{
			return mmf.OpenFileEx(fileName, FileOpenMode.fmCreate, false, true, true, true, 0, "");
		}

		public bool FileExists(string fileName)
		{
			if (mmf.Active)
			{
				return mmf.FileExists(fileName);
			}
			return false;
        }

        public RioContentInfoDto GetContentInfo(string filePath, string fileName)
        {
            if (fileName != "statejson")
                return null;
            RioContentInfoDto contentinfo = new RioContentInfoDto();
            using (Cbvault cBFSVault = new Cbvault())
            {
                cBFSVault.RuntimeLicense = AppConstants.RuntimeLicense22;
                cBFSVault.VaultFile = filePath;
                cBFSVault.UseAccessTime = false;
                cBFSVault.VaultEncryption = VaultEncryptionKind.veAES256;
                cBFSVault.OpenVault(OpenVaultMode.fmReadWrite, 0);

                string pwd = string.Empty;
                using (var mss = cBFSVault.OpenRootData())
                {
                    byte[] b = new byte[mss.Length];
                    mss.Read(b, 0, (int)mss.Length);
                    string s = System.Text.Encoding.UTF8.GetString(b);
                    BCCrypt bcc = new BCCrypt();
                    pwd = bcc.AESDecryption(s, "ROOT_DATA_KEY_PLACEHOLDER", false);
                    mss.Close();
                }

                if (cBFSVault.CheckVaultPassword(pwd))
                {
                    cBFSVault.VaultPassword = pwd;
                    if (cBFSVault.Active)
                    {
                        if (cBFSVault.IsCorrupted)
                        {
                            contentinfo.IsCorrupted = true;
                        }
                        else
                        {
                            contentinfo.ContentExtension = cBFSVault.GetFileTagAsString("statejson", "ContentExtension");
                            contentinfo.ContentId = Convert.ToInt32(cBFSVault.GetFileTagAsNumber("statejson", "contentid"));
                            contentinfo.DurationInSeconds = cBFSVault.GetFileTagAsNumber("statejson", "durationinseconds");
                            contentinfo.ContentKey = Convert.ToInt32(cBFSVault.GetFileTagAsNumber("statejson", "contentkey"));
                            contentinfo.ProductCode = Convert.ToInt32(cBFSVault.GetFileTagAsNumber("statejson", "productcode"));
                            contentinfo.ProductId = Convert.ToInt32(cBFSVault.GetFileTagAsNumber("statejson", "productid"));
                            contentinfo.ProductName = cBFSVault.GetFileTagAsString("statejson", "productname");
                        }
                        cBFSVault.CloseVault();
                    }
                }
            }

            return contentinfo;
        }

        public s3jsonDto GetJsonInfo(string Filepath)
        {
            s3jsonDto contentinfo = new s3jsonDto();
			using (Cbvault cBFSVault = new Cbvault())
			{
				cBFSVault.RuntimeLicense = AppConstants.RuntimeLicense22;
                Stream mss;
                cBFSVault.UseAccessTime = false;
                cBFSVault.PathSeparator = '\\';
                cBFSVault.VaultFile = Filepath;
                cBFSVault.VaultEncryption = VaultEncryptionKind.veAES256;
                cBFSVault.OpenVault(OpenVaultMode.fmReadWrite, 0);
                string pwd = string.Empty;
                using (mss = cBFSVault.OpenRootData())
				{
					byte[] b = new byte[mss.Length];
					mss.Read(b, 0, (int)mss.Length);
					string s = System.Text.Encoding.UTF8.GetString(b);
					BCCrypt bcc = new BCCrypt();
					pwd = bcc.AESDecryption(s, "ROOT_DATA_KEY_PLACEHOLDER", false);
					mss.Close();
				}
				if (cBFSVault.CheckVaultPassword(pwd))
				{
					cBFSVault.VaultPassword = pwd;
					if (cBFSVault.Active)
					{
						mss = cBFSVault.OpenFileEx(AppConstants.filejson, FileOpenMode.fmRead, true, false, true, true, 0, pwd);
						contentinfo = JsonSerializer.Deserialize<s3jsonDto>(mss);
						mss.Dispose();
						cBFSVault.CloseVault();
					}
				}
			}
			return contentinfo;
        }

		public Stream GetStream(string filePath, string fileName)
        {
            if (fileName != "statejson" ) return null;

            mmf = new Cbvault();
            mmf.UseAccessTime = false;
            mmf.VaultEncryption = VaultEncryptionKind.veAES256;
            mmf.RuntimeLicense = AppConstants.RuntimeLicense22;
            mmf.VaultFile = filePath;
            Stream stateStream = null;
            
            try
            {
                mmf.OpenVault(OpenVaultMode.fmReadWrite, 0);
                string pwd = string.Empty;
                using (var mss = mmf.OpenRootData())
                {
                    byte[] b = new byte[mss.Length];
                    mss.Read(b, 0, (int)mss.Length);
                    string s = System.Text.Encoding.UTF8.GetString(b);
                    BCCrypt bcc = new BCCrypt();
                    pwd = bcc.AESDecryption(s, "ROOT_DATA_KEY_PLACEHOLDER", false);
                    mss.Close();
                }
                if (mmf.CheckVaultPassword(pwd))
                {
                    mmf.VaultPassword = pwd;
                    string fsss = string.Empty;
                    string pss = string.Empty;
                    if (mmf.Active)
                    {
                        fsss = mmf.GetFileTagAsString("cryptstream", "fcrypt");
                        pss  = mmf.GetFileTagAsString("cryptstream", "pcrypt");

                    }
                    using var mss = mmf.OpenFileEx("app.min.ttl", FileOpenMode.fmRead, true, false, true, true, 0, pwd);
                    RioProductDto product = JsonSerializer.Deserialize<RioProductDto>(mss);

                    stateStream = mmf.OpenFileEx(fsss, FileOpenMode.fmRead, true, false, true, true, 0, pwd);
                }
            }
            catch
            {
                mmf.CloseVault();
                mmf.Dispose();
                mmf = null;
                throw;
            }

            return stateStream;
        }

        public void Close(bool force=false)
        {
            if (mmf is not null && mmf.Active)
            {
                mmf.CloseVault();
            }
        }

        public void DeleteFile(string fileName)
        {
            mmf.DeleteFile(fileName);
        }

        public RioProductDto GetProduct()
		{
			RioProductDto productDto = new RioProductDto();
			using (Stream zipstream = OpenFileEx("app.min.ttl", "constinen6key"))
			{
				productDto = JsonSerializer.Deserialize<RioProductDto>(zipstream);
				zipstream.Close();
			}
			return productDto;
		}

		public int GetLibVer()
		{
			return 2022;
		}

        public void SetLibVer(int libVer)
        {
            
        }

        ~MauiContainer2022Service()
        {
            if (mmf is not null && mmf.Active)
            {
                mmf.CloseVault();
            }
        }
    }
}
