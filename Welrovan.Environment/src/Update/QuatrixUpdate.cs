/*
 * Checks a server for a newer client build, downloads its MSI package and installs it through the
 * base installer, recording progress in State. The calls must run in order. Fetch reads the server
 * response and, through GetVersion, replaces fileUpdateUri with the package address and sets
 * ServerVersion. Download saves that package to a temporary file, and Install runs it. Any failure
 * sets State to Error and rethrows.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Welrovan.Environment.Messages;
using Welrovan.Quatrix;

namespace Welrovan.Environment.Update
{
	[Flags]
	public enum UpdateStates
	{
		Default,
		Checking,
		UpdateAvailable,
		Downloading,
		Installing,
		UpToDate,
		Updated,
		Error
	}
	
	public class QuatrixUpdate : QuatrixInstaller
	{
		ProductInfo productInfo;
		string fileUpdateUri = string.Empty;
		
		public Uri UpdateUri { get; private set; }
		public UpdateStates State { get; private set; }
		public Version ServerVersion { get; private set; }
		public IProductVesion ClientVersion { get { return productInfo; } }
		
		public override void Install()
		{
			try
			{
				State = UpdateStates.Installing;
				base.Install();
				State = UpdateStates.Updated;
			}
			catch
			{
				State = UpdateStates.Error;
				throw;
			}
		}
				
		public QuatrixUpdate(IQuatrixRequest request, ProductInfo productInfo, string updateUri)
		{
			State = UpdateStates.Default;
			this.productInfo = productInfo;
			// Until Fetch succeeds, ServerVersion equals the client's own version.
			ServerVersion = productInfo.Version;
			UpdateUri = new Uri(request.Referer + updateUri + '/' + ClientVersion.Version.ToString(3));
		}
		
		
		public bool Fetch()
		{
			State = UpdateStates.Checking;
						
			var wr = WebRequest.Create(UpdateUri) as HttpWebRequest;
			HttpWebResponse webResponse = null;
			Stream responseStream = null;
			StreamReader reader = null;
			
			try
			{
				webResponse = wr.GetResponse() as HttpWebResponse;
				
				if (webResponse.StatusCode != HttpStatusCode.OK)
					throw new QuatrixUpdateException(
						string.Format(Error.unexpected_server_response, (int)webResponse.StatusCode),
						QuatrixUpdateException.UNEXPECTED_SERVER_RESPONSE
						);
				
				responseStream = webResponse.GetResponseStream();
				
				if( ! responseStream.CanRead )
					throw new QuatrixUpdateException(Error.response_not_readable, QuatrixUpdateException.RESPONCE_STREAM_NOT_READABLE);
				
				reader = new StreamReader(responseStream);
				// The raw response body is held in fileUpdateUri until GetVersion replaces it with
				// the package URL.
				fileUpdateUri = reader.ReadToEnd();
				
				ServerVersion = GetVersion();
				
				State = UpdateStates.UpdateAvailable;
				
				return true;
				
			}
			catch(WebException exception)
			{
				// A 404 response means there is no newer build, so Fetch returns false with State
				// UpToDate; other web errors propagate.
				if(exception.Response is HttpWebResponse)
				{
					var error = exception.Response as HttpWebResponse;
					if(error.StatusCode == HttpStatusCode.NotFound)
					{
						State = UpdateStates.UpToDate;
						return false;
					}
				}
				
				State = UpdateStates.Error;
				throw;
				
			}
			catch
			{
				State = UpdateStates.Error;
				throw;
			}
			
			finally
			{
				if (reader != null)
					reader.Close();
				
				if (responseStream != null)
					responseStream.Close();
				
				if (webResponse != null)
					webResponse.Close();
			}
		}
		
				

		public void Download()
		{
			if(string.IsNullOrEmpty(fileUpdateUri))
			{
				State = UpdateStates.Error;
				throw new QuatrixUpdateException(Error.cant_find_update_uri, QuatrixUpdateException.CANT_FIND_UPDATE_URI);
			}
			
			// GetTempFileName creates an empty temporary file, which DownloadFile then overwrites
			// and Dispose later deletes.
			MsiPackege = Path.GetTempFileName();
			State = UpdateStates.Downloading;
			
			using (var client = new WebClient())
			{
				try
				{
					client.DownloadFile(fileUpdateUri, MsiPackege);
				}
				catch
				{
					State = UpdateStates.Error;
					throw;
				}
			}
        }
		
		protected virtual Version GetVersion()
		{
			if(string.IsNullOrEmpty(fileUpdateUri))
				throw new QuatrixUpdateException(Error.empty_response, QuatrixUpdateException.EMPTY_RESPONSE);
			
			// The body is split on quotes, braces and newlines, so text like
			// {"url":"x/app-2.1.5.msi"} becomes url, :, x/app-2.1.5.msi, and the value sits two
			// elements after the url key.
			string[] responseParts = fileUpdateUri.Split( new char[] {'"', '{', '}', '\n'}, StringSplitOptions.RemoveEmptyEntries );
			for (int i = 0; i < responseParts.Length; i++) {
				if(string.Compare(responseParts[i], "url", true) == 0 && (i + 2) < responseParts.Length )
				{
					fileUpdateUri = responseParts[i + 2];
										
					int index = fileUpdateUri.LastIndexOf('/');
					if(index < 0)
						throw new QuatrixUpdateException(Error.invalid_update_uri, QuatrixUpdateException.INVALID_UPDATE_URI);
					
					var fileName = fileUpdateUri.Substring(index + 1);
					
					// The first three dotted numbers in the file name give the version, so
					// app-2.1.5.msi yields 2.1.5 with no revision part.
					var match = Regex.Match(fileName, @"\d+\.\d+\.\d+");
					
					var fileVersion = match.Value;
					
					if( string.IsNullOrEmpty(fileVersion) )
						throw new QuatrixUpdateException(
							string.Format(Error.uri_doesnt_containe_update_version, fileName),
							QuatrixUpdateException.URL_DOESNT_CONTAINE_UPDATE_VERSION
							);
						
					
					
					return Version.Parse(fileVersion);
				}
			}
			
			// Reached when no url key is followed by two more elements.
			throw new QuatrixUpdateException(Error.response_doesnt_containe_uri, QuatrixUpdateException.RESPONSE_DOESNT_CONTAINE_URL);
		}
		
	}
}
